/*
 * Resolves the weapon shown by a starter-weapon pickup from a selector config. Candidate ids come
 * from the config, filtered through the player's talents and then by catalog type, pickup flag,
 * unlock and ban state. A per-run cursor, saved under a key built from the configured key and
 * weapon type, picks the starting candidate, and each enable of the pickup consumes one cursor
 * step. Candidates whose weapon data fails to load are dropped in turn until one loads. If the
 * talent inventory was missing while candidates were built, the next interaction reloads the
 * weapon instead of running the base interaction.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using Cysharp.Threading.Tasks;
using DALROVO.CoreSystem;
using DALROVO.Weapons;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Starter-weapon pickup. Candidates come from the selector config, filtered by the talents
    /// the player has unlocked; each refresh advances to the next candidate of the run.
    /// </summary>
    public sealed class StartWeaponSelectorPickup : WeaponPickup
    {
        [SerializeField] private StartWeaponSelectorConfig selectorConfig;
        [SerializeField] private WeaponType weaponType;
        /// <summary>
        /// Limits the missing-inventory warning to once per resolve.
        /// </summary>
        private bool warnedMissingTalentInventory;
        /// <summary>
        /// Set when HasTalent ran without a talent inventory, so the candidate list may lack
        /// talent-gated weapons; read by TryReloadCandidatesWhenTalentInventoryReady.
        /// </summary>
        private bool talentInventoryUnavailable;
        [SerializeField] private string consumedRunKey = "Level1StartWeaponSelector";

        private StartWeaponSelectorState state = new StartWeaponSelectorState(System.Array.Empty<string>());
        /// <summary>
        /// -1 means no cursor step has been taken since the last enable, so repeated resolves while
        /// enabled reuse the same index.
        /// </summary>
        private int assignedCandidateIndex = -1;

        protected override void OnEnable()
        {
            assignedCandidateIndex = -1;
            base.OnEnable();
        }

        protected override void OnDisable()
        {
            assignedCandidateIndex = -1;
            base.OnDisable();
        }

        public override void HandleInteract(CoreSystem.Core core)
        {
            // When candidates were built without talents and the inventory now exists, this
            // interaction only triggers a reload and the base pickup logic is skipped.
            if (TryReloadCandidatesWhenTalentInventoryReady())
            {
                return;
            }

            base.HandleInteract(core);
        }

        protected override async UniTask<CoreSystem.WeaponStatus> ResolveWeaponStatusAsync(int version, CancellationToken token)
        {
            // Both flags describe only the current build of the candidate list.
            warnedMissingTalentInventory = false;
            talentInventoryUnavailable = false;

            if (!selectorConfig)
            {
                Debug.LogWarning($"[StartWeaponSelectorPickup] Missing selector config: {name}", this);
                return null;
            }

            IReadOnlyList<string> candidateIds = FilterAvailableCandidateIds(
                selectorConfig.BuildCandidateIds(weaponType, HasTalent),
                weaponType);
            if (assignedCandidateIndex < 0)
            {
                // Taken once per enable, even when the list is empty, where a count of 0 returns 0
                // without advancing the saved cursor.
                assignedCandidateIndex = ConsumeRefreshCandidateIndex(candidateIds.Count);
            }

            state = new StartWeaponSelectorState(candidateIds, assignedCandidateIndex);
            if (!state.HasCandidates)
            {
                Debug.LogWarning($"[{nameof(StartWeaponSelectorPickup)}] No candidates for {weaponType}: {name}", this);
                return null;
            }

            while (state.HasCandidates)
            {
                string candidateId = state.CurrentCandidateId;
                WeaponDataSO data = await WeaponDataProvider.LoadWeaponAsync(candidateId).AttachExternalCancellation(token);
                // A newer load or a cancellation makes this result stale, so it is dropped rather
                // than applied.
                if (!IsLoadCurrent(version, token))
                {
                    return null;
                }

                if (!data)
                {
                    Debug.LogWarning($"[StartWeaponSelectorPickup] Fixed weapon id is not registered in WeaponCatalog: {candidateId}", this);
                    // RemoveCurrent leaves the index on the next candidate, or wraps to the first,
                    // so the loop tries each remaining id once.
                    state.RemoveCurrent();
                    continue;
                }

                WeaponStatus status = new WeaponStatus();
                status.SetData(data);
                status.ResetEnhancement();
                return status;
            }

            Debug.LogWarning($"[{nameof(StartWeaponSelectorPickup)}] No loadable candidates for {weaponType}: {name}", this);
            return null;
        }

        private bool HasTalent(TalentID talent)
        {
            if (talent == null || string.IsNullOrWhiteSpace(talent.ID))
            {
                return false;
            }

            TalentInventory inventory = Player.Instance ? Player.Instance.Inventory?.TalentInventory : null;
            if (inventory == null)
            {
                // Returning false here makes talent-gated candidates look locked; the flag lets a
                // later interaction rebuild them.
                talentInventoryUnavailable = true;

                if (!warnedMissingTalentInventory)
                {
                    Debug.LogWarning($"[StartWeaponSelectorPickup] Talent inventory is not ready while building candidates: {name}", this);
                    warnedMissingTalentInventory = true;
                }

                return false;
            }

            return inventory.ContainTalent(talent);
        }

        private static IReadOnlyList<string> FilterAvailableCandidateIds(IReadOnlyList<string> candidateIds, WeaponType weaponType)
        {
            if (candidateIds == null || candidateIds.Count == 0)
            {
                return System.Array.Empty<string>();
            }

            List<string> filtered = new List<string>(candidateIds.Count);
            foreach (string id in candidateIds)
            {
                if (!WeaponDataProvider.TryGetEntry(id, out WeaponCatalogEntry entry))
                {
                    Debug.LogWarning($"[StartWeaponSelectorPickup] Configured weapon id is not registered in WeaponCatalog: {id}");
                    continue;
                }

                // All four conditions must hold; an id registered under another weapon type is
                // dropped silently, unlike an unregistered one, which is logged.
                if (entry.WeaponType == weaponType &&
                    entry.PickupCandidate &&
                    WeaponUnlockState.IsUnlocked(entry) &&
                    !WeaponUtility.IsWeaponBanned(entry))
                {
                    filtered.Add(id);
                }
            }

            return filtered;
        }

        private bool TryReloadCandidatesWhenTalentInventoryReady()
        {
            if (!talentInventoryUnavailable || !IsTalentInventoryReady())
            {
                return false;
            }

            ReloadWeaponStatus();
            return true;
        }

        private static bool IsTalentInventoryReady()
        {
            Player player = Player.Instance;
            return player
                && player.Inventory?.TalentInventory != null;
        }

        private string GetConsumedRunKey()
        {
            string baseKey = string.IsNullOrWhiteSpace(consumedRunKey)
                ? nameof(StartWeaponSelectorPickup)
                : consumedRunKey;
            // With the default key and a weapon type of Primary this gives
            // "Level1StartWeaponSelector:Primary"; a blank key falls back to the class name.
            return $"{baseKey}:{weaponType}";
        }

        private string GetRefreshCursorRunKey()
        {
            return GetConsumedRunKey() + ":RefreshCursor";
        }

        private int ConsumeRefreshCandidateIndex(int candidateCount)
        {
            if (candidateCount <= 0)
            {
                return 0;
            }

            string cursorKey = GetRefreshCursorRunKey();
            // Example: a saved cursor of 4 with 3 candidates stores 5 and returns index 1, so if
            // the count stays 3 the next enable in the same run gets index 2.
            int cursor = SaveUtilities.LoadRunKey<int>(cursorKey, 0);
            SaveUtilities.AddRunKey(cursorKey, cursor + 1);
            return PositiveModulo(cursor, candidateCount);
        }

        private static int PositiveModulo(int value, int modulo)
        {
            // C# % keeps the sign of the dividend, e.g. -1 % 3 is -1, which the adjustment turns
            // into 2.
            int result = value % modulo;
            return result < 0 ? result + modulo : result;
        }
    }
}
