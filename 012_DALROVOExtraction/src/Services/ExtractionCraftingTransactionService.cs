/*
 * Crafting runs in a fixed order: check the inputs and the output definition, pay the ingredients
 * through ExtractionItemCostService.TryConsumeCosts, then build the output instance and place it
 * with ExtractionProfileGrids.TryAdd. The true result comes from that final placement.
 */
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Crafts a recipe: the ingredients are taken from the given containers and the output stack
    /// is put at the given cell of the target container.
    /// </summary>
    public static class ExtractionCraftingTransactionService
    {
        public static bool TryCraftRecipe(
            ExtractionProfileSaveData profile,
            ExtractionCraftingRecipeDefinition recipe,
            IExtractionItemCatalog catalog,
            List<ExtractionInventoryContainerType> ingredientSourceContainers,
            ExtractionInventoryContainerType targetContainer,
            string outputItemInstanceId,
            int x,
            int y,
            bool rotated)
        {
            // The output quantity must fit one stack of its definition; for example 12 with a
            // MaxStack of 10 is rejected before anything is paid.
            if (profile == null || recipe == null || !recipe.IsValid || catalog == null || string.IsNullOrEmpty(outputItemInstanceId) ||
                !catalog.TryGetItemDefinition(recipe.OutputItemDefinitionId, out ExtractionItemDefinition definition) ||
                recipe.OutputQuantity > definition.MaxStack)
            {
                return false;
            }

            profile.EnsureInitialized();
            var costs = new List<ExtractionItemCost>();
            // Each ingredient becomes one cost entry; HasEnoughItems later sums entries that share
            // an item definition.
            foreach (ExtractionCraftingIngredient ingredient in recipe.Ingredients)
            {
                costs.Add(new ExtractionItemCost(ingredient.ItemDefinitionId, ingredient.Quantity));
            }

            if (!ExtractionItemCostService.TryConsumeCosts(profile, costs, ingredientSourceContainers, out _))
            {
                return false;
            }

            var output = new ExtractionItemInstance(outputItemInstanceId, recipe.OutputItemDefinitionId, recipe.OutputQuantity, "Crafting", recipe.RecipeId);
            // The definition's action policy is copied onto the new instance before it is placed.
            ExtractionItemActionPolicyService.ApplyDefinitionPolicyToInstance(definition, output);
            return ExtractionProfileGrids.TryAdd(profile, output, definition, targetContainer, x, y, rotated);
        }
    }
}
