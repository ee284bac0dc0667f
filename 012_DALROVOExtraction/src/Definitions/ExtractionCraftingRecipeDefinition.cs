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
        public string RequiredSharedUnlockId;
        public int RequiredSharedUnlockLevel;
        public string RequiredSharedTalentId;
        public string RequiredBlueprintId;
        public List<ExtractionCraftingIngredient> Ingredients = new List<ExtractionCraftingIngredient>();

        public ExtractionCraftingRecipeDefinition(string recipeId, string outputItemDefinitionId, int outputQuantity, int requiredCraftingLevel)
        {
            RecipeId = recipeId;
            OutputItemDefinitionId = outputItemDefinitionId;
            OutputQuantity = outputQuantity;
            RequiredCraftingLevel = requiredCraftingLevel;
        }
    }
}
