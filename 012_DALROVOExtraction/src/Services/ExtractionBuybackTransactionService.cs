/*
 * Finds the quote for the item's definition, works out its price, pays it through the cost service
 * and then hands the item to the recovery service; every step must succeed for true.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Buys back a lost item at its quote: cost per unit times the stack, at least the minimum,
    /// paid in the quote's cost item from the given containers.
    /// </summary>
    public static class ExtractionBuybackTransactionService
    {
        public static bool TryCompleteBuyback(
            ExtractionProfileSaveData profile,
            List<ExtractionBuybackQuoteDefinition> quotes,
            string itemInstanceId,
            IExtractionItemCatalog catalog,
            List<ExtractionInventoryContainerType> costSourceContainers)
        {
            if (profile == null || quotes == null || !profile.Items.TryGet(itemInstanceId, out ExtractionItemInstance item))
            {
                return false;
            }

            ExtractionBuybackQuoteDefinition quote = quotes.Find(q => q != null && q.ItemDefinitionId == item.DefinitionId);
            if (quote == null || string.IsNullOrEmpty(quote.CostItemDefinitionId))
            {
                return false;
            }

            // Computed in long so the product cannot overflow int, and a quantity below 1 counts
            // as 1. Example: 30 per unit, stack of 4, minimum 50 gives max(50, 120) = 120.
            long cost = Math.Max((long)quote.MinimumCost, (long)quote.CostPerUnit * Math.Max(1, item.Quantity));
            // A price that is not positive, or too large for the int cost record, is refused.
            if (cost <= 0 || cost > int.MaxValue)
            {
                return false;
            }

            var costs = new List<ExtractionItemCost> { new ExtractionItemCost(quote.CostItemDefinitionId, (int)cost) };
            return ExtractionItemCostService.TryConsumeCosts(profile, costs, costSourceContainers, out _) &&
                   ExtractionRecoveryService.TryRecoverBuybackItem(profile, itemInstanceId);
        }
    }
}
