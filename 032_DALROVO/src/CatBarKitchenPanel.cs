/*
 * Lets the player combine stocked ingredients into a new item by matching the current selection
 * against the cat bar recipe assets. The selection is kept in the inherited itemCounts map, which
 * UpdateStockText fills as amounts change. UpdateText then picks the first recipe the selection
 * satisfies and stores its output in craftingResults. On checkout, GenerateItemsFromResults takes
 * the recipe materials out of the saved stock and adds the result. The stock elements are then
 * rebuilt and the stock is saved.
 */
using DALROVO.POBUtilities;
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO
{
    ///<summary>
    ///Handles crafting items out of sets of inputs using the CatBarRecipe
    ///</summary>
    public class CatBarKitchenPanel : CatBarPanelBase
    {
        [SerializeField] private TextMeshProUGUI desText;
        [SerializeField] private Button recipeButton;

        /// <summary>
        /// Holds the output of the recipe the current selection matches, with a count of 1. It is
        /// empty when no recipe matches, and checkout crafts only what is listed here.
        /// </summary>
        private readonly Dictionary<CatBarItem, int> craftingResults = new();
        private TextMeshProUGUI recipeText;

        private void HandleRecipeButton()
        {
            MonoSingleton<PanelManager>.Instance.OpenRegisteredPanel(POBPanelKey.CatBarRecipePanel);
        }
        public override void OnEnter()
        {
            // Stock elements are rebuilt from saved stock before the base class runs, and the
            // selection is reset so no earlier picks carry into this visit.
            UpdateStock();
            itemCounts.Clear();
            base.OnEnter();
            recipeButton.onClick.AddListener(HandleRecipeButton);
            recipeText ??= recipeButton.GetComponentInChildren<TextMeshProUGUI>();
            recipeText.text = LocalizationUtilities.GetText(BasePanel.textConfig.CatBarNameTable, "Recipe", BasePanel.textConfig.PositiveValueColor);
            desText.text = string.Empty;
        }
        public override void OnExit()
        {
            base.OnExit();
            recipeButton.onClick.RemoveListener(HandleRecipeButton);
        }
        protected override void HandleClear()
        {
            itemCounts.Clear();
            desText.text = string.Empty;
            craftingResults.Clear();
            // Resets every stock element's shown amount, so the UI agrees with the now empty
            // selection.
            foreach (var kv in elements.Keys)
                kv.InitAmount();
        }
        protected override void HandleCheckOut()
        {
            // Crafting must run before UpdateText and UpdateStock: it changes both itemCounts and
            // the saved stock that those two steps read.
            GenerateItemsFromResults();
            UpdateText();
            UpdateStock();
            SaveUtilities.SaveCatBarStock();
        }
        public override void UpdateStockText(CatBarStockElement element, int amount)
        {
            if (!elements.TryGetValue(element, out var item)) return;

            // A zero amount removes the entry rather than storing 0. This matters because
            // UpdateText compares the number of selected entries with the recipe size.
            if (amount == 0)
            {
                itemCounts.Remove(item);
            }
            else
            {
                itemCounts[item] = amount;
            }

            UpdateText();
        }
        /// <summary>
        /// Updates the text that shows all items that can get generated through the recipe
        /// </summary>
        private void UpdateText()
        {
            craftingResults.Clear();
            bool isOK = false;
            var recipes = POBAssets.GetAllCatBarRecipes();
            foreach (var recipe in recipes)
            {
                if (recipe.Recipe.Count == 0) continue; //empty recipe, skip

                bool ok = true;

                foreach (var req in recipe.Recipe)
                {
                    // A recipe matches only if every required item is selected in at least the
                    // required amount and the selection holds exactly as many distinct items as
                    // the recipe. For example, with a recipe {A:2, B:1}, a selection {A:3, B:1}
                    // matches, but {A:3, B:1, C:1} does not.
                    if (!itemCounts.TryGetValue(req.Key, out int amount) || amount < req.Value || itemCounts.Count != recipe.Recipe.Count)
                    {
                        ok = false;
                        break;
                    }
                }

                if (!ok) continue;
                // The first matching recipe wins and the search stops, so recipe asset order
                // decides between overlapping recipes.
                craftingResults.Clear();
                craftingResults[recipe.NewItem] = 1;

                isOK = true;
                break;
            }

            var str = "";
            foreach (var kv in itemCounts)
            {
                var text = LocalizationUtilities.GetText(BasePanel.textConfig.CardName, kv.Key.ID, BasePanel.textConfig.IDColor);
                str += $"{text}: {kv.Value} \n";
            }

            if (isOK)
            {
                foreach (var kv in craftingResults)
                {
                    var text = LocalizationUtilities.GetText(BasePanel.textConfig.CardName, kv.Key.ID, BasePanel.textConfig.IDColor);
                    str += "\n Get: " + text + "\n";
                }
            }

            desText.text = str;
        }
        /// <summary>
        /// Change actual stock
        /// </summary>
        private void GenerateItemsFromResults()
        {
            var recipes = POBAssets.GetAllCatBarRecipes(); 
            foreach (var recipe in recipes)
            {
                if (recipe.Recipe.Count == 0) continue; //empty recipe, skip

                bool ok = true;

                foreach (var req in recipe.Recipe)
                {
                    // Materials are checked against the saved stock, not against the selection,
                    // before anything is deducted.
                    if (!SaveUtilities.CatBarStock.TryGetValue(req.Key.ID, out var amount) || amount < req.Value)
                    {
                        ok = false;
                        break;
                    }
                }

                if (!ok) continue;
                var newItem = recipe.NewItem;
                // Only recipes whose output UpdateText chose are crafted. Selected materials are
                // subtracted and removed at zero, so the follow-up UpdateText sees what is left.
                if (craftingResults.ContainsKey(newItem))
                {
                    //Remove materials
                    foreach (var mat in recipe.Recipe)
                    {
                        if (itemCounts.ContainsKey(mat.Key))
                        {
                            itemCounts[mat.Key] -= mat.Value;
                            if (itemCounts[mat.Key] == 0)
                                itemCounts.Remove(mat.Key);
                        }

                        SaveUtilities.ChangeCatBarStock(mat.Key.ID, -mat.Value);
                    }

                    //Add result
                    SaveUtilities.ChangeCatBarStock(newItem.ID, craftingResults[newItem]);
                }
            }
        }
    }
}
