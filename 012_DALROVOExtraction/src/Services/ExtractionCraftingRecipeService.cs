/*
 * Rebuilds the result list from scratch on each call and keeps the input order; false means a
 * required argument was null, and the list is then left untouched.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// The recipes the player can craft: valid recipes of known items whose crafting level,
    /// shared requirements and blueprint the player has.
    /// </summary>
    public static class ExtractionCraftingRecipeService
    {
        public static bool TryGetAvailableRecipes(
            ExtractionProfileSaveData profile,
            List<ExtractionCraftingRecipeDefinition> recipes,
            IExtractionItemCatalog catalog,
            IExtractionMetaProgressProvider metaProgress,
            List<ExtractionCraftingRecipeDefinition> results)
        {
            if (profile == null || recipes == null || catalog == null || results == null)
            {
                return false;
            }

            results.Clear();
            profile.EnsureInitialized();
            // The crafting level is the highest of the three crafting facilities' levels, e.g.
            // Craft 1, CraftingBench 3 and Workshop 2 give 3.
            int craftingLevel = Math.Max(
                Math.Max(profile.Facilities.GetLevel(ExtractionFacilityType.Craft), profile.Facilities.GetLevel(ExtractionFacilityType.CraftingBench)),
                profile.Facilities.GetLevel(ExtractionFacilityType.Workshop));
            foreach (ExtractionCraftingRecipeDefinition recipe in recipes)
            {
                // An empty blueprint id means no blueprint is needed; the meta progress provider
                // goes to the shared requirement check as passed and is not tested for null here.
                if (recipe != null && recipe.IsValid &&
                    catalog.TryGetItemDefinition(recipe.OutputItemDefinitionId, out _) &&
                    recipe.RequiredCraftingLevel <= craftingLevel &&
                    (string.IsNullOrEmpty(recipe.RequiredBlueprintId) || ExtractionBlueprintService.IsBlueprintUnlocked(profile, recipe.RequiredBlueprintId)) &&
                    ExtractionSharedRequirements.AreMet(metaProgress, recipe.RequiredSharedUnlockId, recipe.RequiredSharedUnlockLevel, recipe.RequiredSharedTalentId))
                {
                    results.Add(recipe);
                }
            }

            // True even when no recipe is available; callers read the list to know.
            return true;
        }
    }
}
