/*
 * One cost of reaching a facility level: Quantity units of the named item, stored as given.
 */
using System;

namespace DALROVO.Extraction
{
    [Serializable]
    public sealed class ExtractionFacilityUpgradeCost
    {
        public string ItemDefinitionId;
        public int Quantity;

        public ExtractionFacilityUpgradeCost(string itemDefinitionId, int quantity)
        {
            ItemDefinitionId = itemDefinitionId;
            Quantity = quantity;
        }
    }
}
