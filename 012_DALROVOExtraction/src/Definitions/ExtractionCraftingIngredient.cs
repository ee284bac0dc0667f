/*
 * One recipe input: Quantity units of an item definition.
 * ExtractionCraftingRecipeDefinition.IsValid requires a non-blank id and a Quantity above zero.
 */
using System;

namespace DALROVO.Extraction
{
    [Serializable]
    public sealed class ExtractionCraftingIngredient
    {
        public string ItemDefinitionId;
        public int Quantity;

        public ExtractionCraftingIngredient(string itemDefinitionId, int quantity)
        {
            ItemDefinitionId = itemDefinitionId;
            Quantity = quantity;
        }
    }
}
