/*
 * A buyback price for one item kind, paid in the item CostItemDefinitionId. This class only stores
 * CostPerUnit and MinimumCost as given; it does no arithmetic and no checks.
 */
using System;

namespace DALROVO.Extraction
{
    [Serializable]
    public sealed class ExtractionBuybackQuoteDefinition
    {
        public string ItemDefinitionId;
        public string CostItemDefinitionId;
        public int CostPerUnit;
        public int MinimumCost;

        public ExtractionBuybackQuoteDefinition(string itemDefinitionId, string costItemDefinitionId, int costPerUnit, int minimumCost)
        {
            ItemDefinitionId = itemDefinitionId;
            CostItemDefinitionId = costItemDefinitionId;
            CostPerUnit = costPerUnit;
            MinimumCost = minimumCost;
        }
    }
}
