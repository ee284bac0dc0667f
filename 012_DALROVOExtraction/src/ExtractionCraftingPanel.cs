/*
 * Lists every crafting recipe the runtime service returns and crafts one into the main bag on
 * click. Each Refresh reapplies the localized title and back text, sets a status line from the
 * workshop level, and binds pooled rows with output, ingredient counts and a lock state. A row is
 * locked when it misses the crafting level or its blueprint, and its craft button is enabled only
 * when it is unlocked and its ingredients are affordable. After a craft attempt the whole panel
 * refreshes, so counts and button states follow the service's current data.
 */
using System.Collections.Generic;
using System.Text;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Workshop crafting surface. Every extraction recipe is visible; the status line reports
    /// facility availability and row locks describe crafting level or blueprint availability.
    /// </summary>
    public sealed class ExtractionCraftingPanel : BasePanel
    {
        public const POBPanelKey RegisteredPanelKey = POBPanelKey.ExtractionCraftingPanel;
        /// <summary>
        /// Localization keys resolved through T, not display text.
        /// </summary>
        private const string CraftingTitleText = "Extraction_CraftingTitle";
        private const string CraftingFacilityLockedText = "Extraction_CraftingFacilityLocked";
        private const string CraftingRecipeLockedText = "Extraction_CraftingRecipeLocked";
        private const string BackText = "Extraction_Back";

        [SerializeField] private TMP_Text statusText;
        [SerializeField] private Transform recipeContainer;
        [SerializeField] private ExtractionCraftingRecipeRowInfo recipeRowPrefab;

        private readonly List<ExtractionCraftingRecipeRowInfo> recipeRowPool = new List<ExtractionCraftingRecipeRowInfo>();
        /// <summary>
        /// Reused buffer, cleared before each fetch.
        /// </summary>
        private readonly List<ExtractionCraftingRecipeView> recipeBuffer = new List<ExtractionCraftingRecipeView>();

        public override bool CanRegisterPanel => true;

        protected override Cysharp.Threading.Tasks.UniTask OnInitAsync()
        {
            ApplyStaticLocalizedText();
            return Cysharp.Threading.Tasks.UniTask.CompletedTask;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            Refresh();
        }

        private void Refresh()
        {
            ApplyStaticLocalizedText();
            // Without a service, the static text is still set but the status and rows keep their
            // previous content.
            if (!ExtractionRuntimeContext.TryGetService(out var service))
            {
                return;
            }

            RefreshStatus(service);
            RefreshRecipes(service);
        }

        private void RefreshStatus(ExtractionRuntimeService service)
        {
            // A failed level query counts as locked, as does level 0; the status line is empty
            // when the workshop is usable.
            bool facilityUnlocked = service.TryGetFacilityLevel(
                ExtractionFacilityType.Workshop,
                out int level) && level > 0;
            if (statusText)
            {
                statusText.text = facilityUnlocked
                    ? string.Empty
                    : T(CraftingFacilityLockedText);
            }
        }

        private void RefreshRecipes(ExtractionRuntimeService service)
        {
            recipeBuffer.Clear();
            // The no-op meta progress provider is passed on every fetch; the returned bool is
            // ignored, and an empty buffer hides all rows.
            service.TryGetAllCraftingRecipeViews(
                new ExtractionNoOpMetaProgressProvider(),
                recipeBuffer);
            EnsureRowCapacity(recipeBuffer.Count);
            for (int i = 0; i < recipeRowPool.Count; i++)
            {
                bool active = i < recipeBuffer.Count;
                recipeRowPool[i].gameObject.SetActive(active);
                if (active)
                {
                    var recipe = recipeBuffer[i];
                    bool locked = !recipe.MeetsCraftingLevel || recipe.IsBlueprintLocked;
                    // Example: a recipe that meets the level and has its blueprint but is short of
                    // one ingredient is unlocked, shows no lock text, and has a disabled button.
                    bool canCraftNow = !locked && recipe.CanAffordIngredients;
                    recipeRowPool[i].Bind(
                        recipe.RecipeId,
                        $"{ExtractionItemNameResolver.Resolve(service, recipe.OutputItemDefinitionId)} x{recipe.OutputQuantity}",
                        BuildIngredientsText(service, recipe),
                        T(CraftingRecipeLockedText),
                        locked,
                        canCraftNow,
                        HandleCraftClicked);
                }
            }
        }

        private static string BuildIngredientsText(
            ExtractionRuntimeService service,
            ExtractionCraftingRecipeView recipe)
        {
            // Produces text such as "A 2/5, B 0/1": resolved name, then owned over required,
            // separated by commas.
            var builder = new StringBuilder();
            for (int i = 0; i < recipe.Ingredients.Count; i++)
            {
                var ingredient = recipe.Ingredients[i];
                if (i > 0)
                {
                    builder.Append(", ");
                }

                builder
                    .Append(ExtractionItemNameResolver.Resolve(service, ingredient.ItemDefinitionId))
                    .Append(' ')
                    .Append(ingredient.OwnedQuantity)
                    .Append('/')
                    .Append(ingredient.RequiredQuantity);
            }

            return builder.ToString();
        }

        private void HandleCraftClicked(string recipeId)
        {
            if (!ExtractionRuntimeContext.TryGetService(out var service))
            {
                return;
            }

            // MainBag is the only container type offered for placement; the craft result is
            // discarded and the refresh shows the outcome.
            service.TryCraftRecipeAutoPlace(
                recipeId,
                new List<ExtractionInventoryContainerType> { ExtractionInventoryContainerType.MainBag },
                ExtractionInventoryContainerType.MainBag,
                out _);
            Refresh();
        }

        private void EnsureRowCapacity(int count)
        {
            while (recipeRowPool.Count < count)
            {
                recipeRowPool.Add(Object.Instantiate(recipeRowPrefab, recipeContainer));
            }
        }

        private void ApplyStaticLocalizedText()
        {
            // The title is found by child name under the panel; the back label goes on the base
            // panel's exit button.
            SetChildText("Title", T(CraftingTitleText));
            SetButtonText(exitButton, T(BackText));
        }

        private void SetChildText(string childName, string text)
        {
            ExtractionPanelTextUtility.SetChildText(transform, childName, text);
        }

        private static void SetButtonText(Button button, string text)
        {
            ExtractionPanelTextUtility.SetButtonText(button, text);
        }

        private static string T(string key)
        {
            return ExtractionPanelTextUtility.Localize(key);
        }
    }
}
