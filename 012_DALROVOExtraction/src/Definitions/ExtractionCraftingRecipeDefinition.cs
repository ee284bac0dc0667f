/*
 * Describes a crafting recipe: its output, the crafting level it needs, optional shared unlock,
 * talent and blueprint requirements, and its ingredients. The constructor sets only the id, output
 * and level; everything else is assigned afterwards. IsValid checks only the shape of the recipe.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    [Serializable]
    public sealed class ExtractionCraftingRecipeDefinition
    {
        public string RecipeId;
        public string OutputItemDefinitionId;
        public int OutputQuantity;
        public int RequiredCraftingLevel;
        /// <summary>
        /// Left null unless set. IsValid checks neither this nor the other requirement fields.
        /// </summary>
        public string RequiredSharedUnlockId;
        public int RequiredSharedUnlockLevel;
        public string RequiredSharedTalentId;
        public string RequiredBlueprintId;
        /// <summary>
        /// Starts empty, so a recipe built by the constructor alone fails IsValid until at least
        /// one ingredient is added.
        /// </summary>
        public List<ExtractionCraftingIngredient> Ingredients = new List<ExtractionCraftingIngredient>();

        public ExtractionCraftingRecipeDefinition(string recipeId, string outputItemDefinitionId, int outputQuantity, int requiredCraftingLevel)
        {
            RecipeId = recipeId;
            OutputItemDefinitionId = outputItemDefinitionId;
            OutputQuantity = outputQuantity;
            RequiredCraftingLevel = requiredCraftingLevel;
        }

        /// <summary>
        /// The recipe makes a positive amount of a named item from at least one valid ingredient.
        /// </summary>
        public bool IsValid =>
            !string.IsNullOrWhiteSpace(RecipeId) && !string.IsNullOrWhiteSpace(OutputItemDefinitionId) &&
            OutputQuantity > 0 && RequiredCraftingLevel >= 0 && Ingredients != null && Ingredients.Count > 0 &&
            Ingredients.TrueForAll(i => i != null && !string.IsNullOrWhiteSpace(i.ItemDefinitionId) && i.Quantity > 0);
    }
}
