/*
 * Learning checks the blueprint against the config and the profile's learned set, pays any
 * positive cost through the cost service, and only then records the id, so a failed payment leaves
 * the blueprint unlearned.
 */
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Learns a blueprint of the config once, paying its cost from the given containers.
    /// </summary>
    public static class ExtractionBlueprintTransactionService
    {
        public static bool TryLearnBlueprint(
            ExtractionProfileSaveData profile,
            ExtractionPlayableConfig config,
            ExtractionBlueprintDefinition blueprint,
            IExtractionItemCatalog catalog,
            List<ExtractionInventoryContainerType> costSourceContainers)
        {
            // A blueprint the config doesn't define, or one already learned, is refused before
            // anything is paid, so learning it twice costs nothing.
            if (profile == null || config == null || blueprint == null ||
                !config.TryGetBlueprintDefinition(blueprint.BlueprintId, out _) ||
                ExtractionBlueprintService.IsBlueprintUnlocked(profile, blueprint.BlueprintId))
            {
                return false;
            }

            profile.EnsureInitialized();
            if (blueprint.CostQuantity > 0)
            {
                var costs = new List<ExtractionItemCost> { new ExtractionItemCost(blueprint.CostItemDefinitionId, blueprint.CostQuantity) };
                if (!ExtractionItemCostService.TryConsumeCosts(profile, costs, costSourceContainers, out _))
                {
                    return false;
                }
            }

            // Reached only after payment succeeded or when no cost was due (zero or negative
            // quantity).
            profile.Blueprints.Add(blueprint.BlueprintId);
            return true;
        }
    }
}
