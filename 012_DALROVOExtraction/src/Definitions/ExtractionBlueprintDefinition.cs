/*
 * Names a blueprint and its price: CostQuantity units of the item CostItemDefinitionId. The
 * constructor stores its arguments as given, without checks.
 */
using System;

namespace DALROVO.Extraction
{
    [Serializable]
    public sealed class ExtractionBlueprintDefinition
    {
        public string BlueprintId;
        public string CostItemDefinitionId;
        public int CostQuantity;

        public ExtractionBlueprintDefinition(string blueprintId, string costItemDefinitionId, int costQuantity)
        {
            BlueprintId = blueprintId;
            CostItemDefinitionId = costItemDefinitionId;
            CostQuantity = costQuantity;
        }
    }
}
