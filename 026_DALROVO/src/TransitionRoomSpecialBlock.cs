/*
 * In transition rooms, rolls once per enable whether to spawn one special entry from the config at
 * one of the spawn points. The outcome is stored under a run save key made from the level, the
 * room count and the room name, so returning to the room reproduces it. A new roll uses a shared
 * RNG and a snapshot of the player's health and inventory. The chosen prefab loads through
 * Addressables, and rollVersion lets a load that finishes after disabling, or after a newer roll,
 * discard itself. The load handle is held until the spawned object is returned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.Item;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace DALROVO
{
    public sealed class TransitionRoomSpecialBlock : BlockBase
    {
        [SerializeField] private TransitionRoomSpecialConfig config;
        [SerializeField] private Transform[] spawnPoints;

        private GameObject spawned;
        /// <summary>
        /// Owned by this block from a successful spawn until ReturnSpawned releases it.
        /// </summary>
        private AsyncOperationHandle<GameObject> activePrefabHandle;
        private bool rolledThisEnable;
        /// <summary>
        /// Bumped on each spawn request and on disable; an async load continues only if its
        /// captured value still matches.
        /// </summary>
        private int rollVersion;

        private string SaveKey => $"TransitionRoomSpecial:{POBSceneManager.CurrentLevel}:{POBSceneManager.TotalRoomCount}:{POBSceneManager.CurrentRoomName}";

        public override void InitBlock()
        {
            base.InitBlock();

            // InitBlock may run again during one enable; OnDisable clears the guard.
            if (rolledThisEnable)
            {
                return;
            }

            // Set before the room-type checks, so a rejected room is not re-examined until the
            // next enable.
            rolledThisEnable = true;
            if (POBSceneManager.CurrentRoomType != RoomType.TransitionRoom)
            {
                return;
            }

            if (!config || config.Entries == null || spawnPoints == null || spawnPoints.Length == 0)
            {
                return;
            }

            System.Random rng = RngUtility.TransitionRoomSpecialRng;
            if (rng == null)
            {
                return;
            }

            TransitionRoomSpecialRollState savedState = SaveUtilities.LoadRunKey(SaveKey, TransitionRoomSpecialRollState.Unrolled);
            // A stored result is never re-rolled: a "none" result spawns nothing, and a saved
            // entry that no longer resolves also spawns nothing.
            if (savedState.Rolled)
            {
                if (savedState.RolledNone)
                {
                    return;
                }

                if (TryResolveSavedEntry(savedState, out TransitionRoomSpecialEntry savedEntry, out Transform savedSpawnPoint))
                {
                    int version = ++rollVersion;
                    SpawnSelectedAsync(savedEntry, savedSpawnPoint, version);
                }

                return;
            }

            TransitionRoomSpecialPlayerSnapshot snapshot = BuildPlayerSnapshot();
            TransitionRoomSpecialRollResult rollResult = TransitionRoomSpecialResolver.Roll(
                config.OverallChance,
                config.Entries,
                snapshot,
                spawnPoints.Length,
                rng);

            // Saved before the spawn check, so "no spawn" outcomes persist as well.
            SaveUtilities.AddRunKey(SaveKey, TransitionRoomSpecialRollState.FromResult(rollResult));

            if (!rollResult.ShouldSpawn || rollResult.Entry == null)
            {
                return;
            }

            TransitionRoomSpecialEntry selectedEntry = rollResult.Entry;
            Transform spawnPoint = spawnPoints[rollResult.SpawnPointIndex];
            int selectedVersion = ++rollVersion;
            SpawnSelectedAsync(selectedEntry, spawnPoint, selectedVersion);
        }

        protected override void OnDisable()
        {
            base.OnDisable();
            rolledThisEnable = false;
            // Invalidates any load still in flight before the current object is returned.
            rollVersion++;
            ReturnSpawned();
        }

        private bool TryResolveSavedEntry(
            TransitionRoomSpecialRollState savedState,
            out TransitionRoomSpecialEntry entry,
            out Transform spawnPoint)
        {
            entry = null;
            spawnPoint = null;

            if (string.IsNullOrWhiteSpace(savedState.EntryId))
            {
                return false;
            }

            if (savedState.SpawnPointIndex < 0 || savedState.SpawnPointIndex >= spawnPoints.Length)
            {
                return false;
            }

            entry = config.Entries.FirstOrDefault(candidate => candidate != null && candidate.Id == savedState.EntryId);
            if (entry == null || !entry.Enabled || !entry.HasValidPrefab)
            {
                return false;
            }

            spawnPoint = spawnPoints[savedState.SpawnPointIndex];
            return spawnPoint != null;
        }

        /// <summary>
        /// Without a player core, this reports full health with current and max of 1, no resources
        /// and zero cards, relics and items. Health percent is current over max, so 30 of 120 gives
        /// 0.25, and a max of zero reads as 1.
        /// </summary>
        private static TransitionRoomSpecialPlayerSnapshot BuildPlayerSnapshot()
        {
            Player player = PersistentSingleton<Player>.Instance;
            Core core = player ? player.Core : null;
            if (!core)
            {
                return new TransitionRoomSpecialPlayerSnapshot(
                    1f,
                    new Dictionary<ResourceType, int>(),
                    0,
                    0,
                    0,
                    1f,
                    1f);
            }

            Stats stats = core.GetCoreComponent<Stats>();
            float healthPercent = stats != null && stats.Health.MaxValue > 0f
                ? stats.Health.CurrentValue / stats.Health.MaxValue
                : 1f;
            float currentHealth = stats?.Health.CurrentValue ?? 1f;
            float maxHealth = stats?.Health.MaxValue ?? 1f;

            PlayerInventory inventory = core.GetCoreComponent<PlayerInventory>();
            Dictionary<ResourceType, int> resources = inventory?.ResourceInventory?.CurrentResources != null
                ? new Dictionary<ResourceType, int>(inventory.ResourceInventory.CurrentResources)
                : new Dictionary<ResourceType, int>();
            int cards = inventory?.CardInventory?.TotalCards ?? 0;
            int relics = inventory?.RelicInventory?.Relics?.Count ?? 0;
            int items = inventory?.WeaponInventory?.CurrentStatus?.Count ?? 0;

            return new TransitionRoomSpecialPlayerSnapshot(
                healthPercent,
                resources,
                cards,
                relics,
                items,
                currentHealth,
                maxHealth);
        }

        /// <summary>
        /// A failed load, or one that completes after the version changed, after the component was
        /// destroyed or disabled, or with no prefab, releases its handle and stops. Otherwise the
        /// previous spawn and handle are returned first, then the new handle is kept.
        /// </summary>
        private async UniTaskVoid SpawnSelectedAsync(TransitionRoomSpecialEntry selectedEntry, Transform spawnPoint, int version)
        {
            if (selectedEntry == null || !selectedEntry.HasValidPrefab || !spawnPoint)
            {
                return;
            }

            AsyncOperationHandle<GameObject> loadHandle = selectedEntry.Prefab.LoadAssetAsync<GameObject>();
            GameObject prefab;
            try
            {
                prefab = await loadHandle.ToUniTask();
            }
            catch
            {
                if (loadHandle.IsValid())
                {
                    Addressables.Release(loadHandle);
                }

                return;
            }

            if (version != rollVersion || !this || !isActiveAndEnabled || !prefab)
            {
                if (loadHandle.IsValid())
                {
                    Addressables.Release(loadHandle);
                }

                return;
            }

            ReturnSpawned();
            activePrefabHandle = loadHandle;
            spawned = AssetsManager.Spawn(prefab, spawnPoint.position, Quaternion.identity, selectedEntry.PoolType);
            if (!spawned)
            {
                // The handle was stored already, so a failed spawn must release it here.
                ReleaseActivePrefabHandle();
                return;
            }

            ApplyPickupOverrides(spawned, selectedEntry);
        }

        /// <summary>
        /// Only pickups are affected. Each override is passed as null when it is absent: an empty
        /// base price list, or a health percent of zero or less.
        /// </summary>
        private static void ApplyPickupOverrides(GameObject spawnedObject, TransitionRoomSpecialEntry selectedEntry)
        {
            if (!spawnedObject || selectedEntry == null || !selectedEntry.HasPriceOverride)
            {
                return;
            }

            if (spawnedObject.TryGetComponent(out POBPickup pickup))
            {
                pickup.SetSpawnPriceOverride(
                    selectedEntry.BasePriceOverride != null && selectedEntry.BasePriceOverride.Count > 0
                        ? CreateBasePriceOverride(selectedEntry.BasePriceOverride)
                        : null,
                    selectedEntry.HealthPercentPriceOverride > 0f
                        ? selectedEntry.HealthPercentPriceOverride
                        : null);
            }
        }

        /// <summary>
        /// Skips null entries and non-positive amounts; a repeated resource type keeps the last
        /// amount, so 5 then 8 for one type yields 8.
        /// </summary>
        private static Dictionary<ResourceType, int> CreateBasePriceOverride(IReadOnlyList<TransitionRoomSpecialResourcePrice> priceOverrides)
        {
            Dictionary<ResourceType, int> basePriceOverride = new Dictionary<ResourceType, int>();
            if (priceOverrides == null)
            {
                return basePriceOverride;
            }

            foreach (TransitionRoomSpecialResourcePrice price in priceOverrides)
            {
                if (price == null || price.Amount <= 0)
                {
                    continue;
                }

                basePriceOverride[price.ResourceType] = price.Amount;
            }

            return basePriceOverride;
        }

        private void ReturnSpawned()
        {
            if (spawned)
            {
                // Only objects the pool tracks are returned; an untracked object simply loses its
                // reference here.
                if (AssetsManager.IsObjectTracked(spawned))
                {
                    AssetsManager.ReturnObjectToPool(spawned, true, true);
                }
                spawned = null;
            }

            ReleaseActivePrefabHandle();
        }

        private void ReleaseActivePrefabHandle()
        {
            if (activePrefabHandle.IsValid())
            {
                Addressables.Release(activePrefabHandle);
            }

            // Resetting to default makes IsValid false, so a second call releases nothing.
            activePrefabHandle = default;
        }

        protected override void OnDrawGizmosSelected()
        {
            base.OnDrawGizmosSelected();
            if (spawnPoints == null)
            {
                return;
            }

            Gizmos.color = Color.cyan;
            foreach (Transform point in spawnPoints)
            {
                if (point)
                {
                    // Marks each assigned spawn point in the editor.
                    Gizmos.DrawWireSphere(point.position, 0.35f);
                }
            }
        }
    }
}
