/*
 * Rolls spawn tables into child objects of the pickup. Each enable and each interaction cancels
 * any pending roll, returns the objects already spawned to the pool and starts a new asynchronous
 * roll; an interaction also raises the price count. The active tables are the always-on spawnInfos
 * plus talent-gated entries whose talent is in the player's talent inventory. Talent-gated
 * addressable choices are passed along as extra options. A cancellation token and a version
 * counter together stop an outdated roll from adding objects after a newer one has started.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.Item;
using UnityEngine;
using Random = UnityEngine.Random;

namespace DALROVO
{
    /// <summary>
    /// Rolls treasure probability tables (backed by Addressables) then spawns prefabs under
    /// this pickup's transform; frees them on disable or when re-rolled.
    /// </summary>
    public class RefreshPickup : POBPickup
    {
        [SerializeField]
        private List<SpawnInfo> spawnInfos = new();

        [SerializeField]
        private List<TalentAddressableChanceObject> talentPoolChoices = new();

        [SerializeField]
        private List<TalentSpawnInfo> talentInfosInit = new();

        /// <summary>
        /// Objects spawned by the current roll; the asset utility adds to it and ClearSpawnedItems
        /// returns its contents to the pool.
        /// </summary>
        private readonly List<GameObject> spawnItems = new();
        private CancellationTokenSource refreshSpawnCts;
        /// <summary>
        /// Raised on every start and every cancel; a roll's predicate holds only while its captured
        /// value still equals this.
        /// </summary>
        private int refreshSpawnVersion;

        protected override bool UsesRefreshPriceCalculation => true;

        private static TalentInventory inventory => Player.Instance.Inventory.TalentInventory;
        /// <summary>
        /// A shared random source from RngUtility, separate from UnityEngine.Random.
        /// </summary>
        private static System.Random rng => RngUtility.RefreshRng;

        protected override void OnEnable()
        {
            base.OnEnable();
            SpawnRefreshItems();
        }

        protected override void OnDisable()
        {
            // Cancelling before clearing means a pending roll cannot add objects after the list
            // has been emptied.
            CancelRefreshSpawn();
            ClearSpawnedItems();
            base.OnDisable();
        }

        public override void HandleInteract(CoreSystem.Core core)
        {
            SpawnRefreshItems();
            // The price rises after the re-roll is started, so this roll is made at the old price
            // count.
            IncreasePriceTimes();
        }

        private void SpawnRefreshItems()
        {
            CancelRefreshSpawn();
            ClearSpawnedItems();

            // A static lambda that reads the player's talent inventory when it is called, so
            // Player.Instance must exist by then.
            Func<TalentID, bool> containsTalent = static talent => inventory.ContainTalent(talent);
            var activeSpawnInfos = BuildActiveSpawnInfos(containsTalent);

            // With no active tables, the old items have already been cleared and no roll starts.
            if (activeSpawnInfos.Count == 0)
            {
                return;
            }

            var additionalAddressableChoices = BuildActiveTalentPoolChoices(containsTalent);
            refreshSpawnCts = new CancellationTokenSource();
            // Example: a cancel raises the counter to 4, so this roll captures 5; any later cancel
            // makes the counter 6 and this roll's predicate turns false.
            var version = ++refreshSpawnVersion;
            SpawnRefreshItemsAsync(version, refreshSpawnCts.Token, activeSpawnInfos, additionalAddressableChoices).Forget();
        }

        private List<SpawnInfo> BuildActiveSpawnInfos(Func<TalentID, bool> containsTalent)
        {
            // The capacity is the largest count possible, with every talent entry active.
            var activeInfos = new List<SpawnInfo>((spawnInfos?.Count ?? 0) + (talentInfosInit?.Count ?? 0));

            if (spawnInfos is { Count: > 0 })
            {
                foreach (var spawnInfo in spawnInfos)
                {
                    if (spawnInfo != null)
                    {
                        activeInfos.Add(spawnInfo);
                    }
                }
            }

            if (talentInfosInit is not { Count: > 0 })
            {
                return activeInfos;
            }

            foreach (var talentSpawnInfo in talentInfosInit)
            {
                // Entries with no talent or no spawn info are skipped instead of being treated as
                // always active.
                if (talentSpawnInfo?.Talent == null || talentSpawnInfo.SpawnInfo == null)
                {
                    continue;
                }

                if (!containsTalent(talentSpawnInfo.Talent))
                {
                    continue;
                }

                activeInfos.Add(talentSpawnInfo.SpawnInfo);
            }

            return activeInfos;
        }

        private List<AddressableChanceObject> BuildActiveTalentPoolChoices(Func<TalentID, bool> containsTalent)
        {
            var activeChoices = new List<AddressableChanceObject>();

            if (talentPoolChoices is not { Count: > 0 })
            {
                return activeChoices;
            }

            foreach (var talentChoice in talentPoolChoices)
            {
                if (talentChoice?.Talent == null || talentChoice.Choice == null)
                {
                    continue;
                }

                if (!containsTalent(talentChoice.Talent))
                {
                    continue;
                }

                activeChoices.Add(talentChoice.Choice);
            }

            return activeChoices;
        }

        private async UniTaskVoid SpawnRefreshItemsAsync(
            int version,
            CancellationToken token,
            IReadOnlyList<SpawnInfo> activeSpawnInfos,
            IReadOnlyList<AddressableChanceObject> additionalAddressableChoices)
        {
            // Cancellation ends the roll quietly; other exceptions pass through.
            try
            {
                // The version check is passed as a predicate so the utility can tell whether this
                // roll is still the current one.
                await POBAssetsUtilities.SpawnInfosAsync(
                    rng,
                    activeSpawnInfos,
                    transform,
                    spawnItems,
                    token,
                    () => version == refreshSpawnVersion,
                    additionalAddressableChoices);
            }
            catch (OperationCanceledException)
            {
            }
        }

        private void CancelRefreshSpawn()
        {
            // The version is raised even when there is no token, which invalidates any roll whose
            // predicate is still checked later.
            refreshSpawnVersion++;
            refreshSpawnCts?.Cancel();
            refreshSpawnCts?.Dispose();
            refreshSpawnCts = null;
        }

        private void ClearSpawnedItems()
        {
            // Objects are handed back to the pool before the list is emptied, so none are lost
            // from tracking.
            AssetsManager.ReturnObjectToPool(spawnItems);
            spawnItems.Clear();
        }
    }
}
