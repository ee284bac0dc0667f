/*
 * Pairs an item definition id with a quantity to pay. IsValid accepts it only when the id has a
 * non-blank character and the quantity is at least 1.
 */
using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// An item and quantity to pay.
    /// </summary>
    [Serializable]
    public sealed class ExtractionItemCost
    {
        public string ItemDefinitionId;
        public int Quantity;

        public ExtractionItemCost(string itemDefinitionId, int quantity)
        {
            ItemDefinitionId = itemDefinitionId;
            Quantity = quantity;
        }

        public bool IsValid => !string.IsNullOrWhiteSpace(ItemDefinitionId) && Quantity > 0;
    }
}
