/*
 * Pays first and then unlocks through the access service, so the map stays locked when payment
 * fails.
 */
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Unlocks a locked map by paying its unlock costs from the given containers.
    /// </summary>
    public static class ExtractionMapUnlockTransactionService
    {
        public static bool TryUnlockMapWithCost(
            ExtractionProfileSaveData profile,
            ExtractionPlayableConfig config,
            string mapId,
            IExtractionItemCatalog catalog,
            List<ExtractionInventoryContainerType> costSourceContainers)
        {
            if (profile == null || config == null || !config.TryGetMap(mapId, out ExtractionMapDefinition map) ||
                ExtractionMapAccessService.IsMapUnlocked(profile, mapId))
            {
                return false;
            }

            // A missing or empty cost list skips payment entirely through short-circuit
            // evaluation.
            return (map.UnlockCosts == null || map.UnlockCosts.Count == 0 ||
                    ExtractionItemCostService.TryConsumeCosts(profile, map.UnlockCosts, costSourceContainers, out _)) &&
                   ExtractionMapAccessService.TryUnlockMap(profile, config, mapId);
        }
    }
}
