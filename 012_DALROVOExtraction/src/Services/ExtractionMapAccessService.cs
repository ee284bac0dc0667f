/*
 * Reads the profile's unlocked map ids and the config's map list. TryGetSelectableMapInfos joins
 * them with a cost check that draws on the stash only, as fixed by UnlockCostSources.
 */
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Which maps the profile has unlocked, and the maps the base offers with their unlock state
    /// and whether the stash can pay their unlock costs.
    /// </summary>
    public static class ExtractionMapAccessService
    {
        private static readonly ExtractionInventoryContainerType[] UnlockCostSources = { ExtractionInventoryContainerType.Stash };

        public static bool IsMapUnlocked(ExtractionProfileSaveData profile, string mapId)
        {
            // A null list or an empty id counts as locked instead of failing.
            return profile?.UnlockedMapIds != null && !string.IsNullOrEmpty(mapId) && profile.UnlockedMapIds.Contains(mapId);
        }

        /// <summary>
        /// Unlocks a map of the config; unlocking it again also succeeds.
        /// </summary>
        public static bool TryUnlockMap(ExtractionProfileSaveData profile, ExtractionPlayableConfig config, string mapId)
        {
            if (profile == null || config == null || !config.TryGetMap(mapId, out ExtractionMapDefinition map) || !map.IsValid)
            {
                return false;
            }

            profile.EnsureInitialized();
            // Adding only when absent keeps each map id once, so a repeat unlock changes nothing
            // and still returns true.
            if (!profile.UnlockedMapIds.Contains(mapId))
            {
                profile.UnlockedMapIds.Add(mapId);
            }

            return true;
        }

        public static bool TryGetSelectableMapInfos(ExtractionProfileSaveData profile, ExtractionPlayableConfig config, List<ExtractionMapSelectionInfo> results)
        {
            if (results == null)
            {
                return false;
            }

            // The caller's list is emptied before the null checks, so a failure never leaves stale
            // entries in it.
            results.Clear();
            if (profile == null || config == null)
            {
                return false;
            }

            foreach (ExtractionMapDefinition map in config.Maps)
            {
                if (map == null || !map.IsValid)
                {
                    continue;
                }

                bool unlocked = IsMapUnlocked(profile, map.MapId);
                // An unlocked map counts as affordable without checking its costs.
                bool canAfford = unlocked || ExtractionItemCostService.HasEnoughItems(profile, map.UnlockCosts, UnlockCostSources);
                results.Add(new ExtractionMapSelectionInfo(map, unlocked, canAfford));
            }

            // Also returns false when the config has no valid maps, even though the inputs were
            // fine.
            return results.Count > 0;
        }
    }
}
