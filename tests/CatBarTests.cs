using System.Collections.Generic;
using System.Linq;
using DALROVO;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static Tests.DialogueTests;

namespace Tests
{
    // The cat bar kitchen: ingredients picked from the saved stock, cooked by the first recipe they match exactly.
    public class CatBarTests
    {
        private static CatBarItem Item(string id)
        {
            var item = Set(ScriptableObject.CreateInstance<CatBarItem>(), "<ID>k__BackingField", id);
            item.name = id;
            POBAssets.RegisterAsset(id, item);
            return item;
        }

        private static T Child<T>(Component parent, string name) where T : Component
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            return child.AddComponent<T>();
        }

        [Fact]
        public void TheKitchenCooksOnlyAnExactRecipeAndTakesItsIngredientsFromTheStock()
        {
            SaveTests.InFreshDataFolder(_ =>
            {
                var registered = POBAssets.Cache.ToDictionary(kv => kv.Key, kv => kv.Value.Keys.ToList());
                try
                {
                    ScriptableObject.CreateInstance<ButtonUIConfig>().InitializeCurrent();
                    ScriptableObject.CreateInstance<TextConfig>().InitializeCurrent();
                    new GameObject("EventSystem").AddComponent<EventSystem>();
                    new GameObject("Assets").AddComponent<DALROVO.AssetsSystem.AssetsManager>();
                    var (fish, milk, soup) = (Item("cb_fish"), Item("cb_milk"), Item("cb_soup"));
                    var recipe = ScriptableObject.CreateInstance<CatBarRecipe>();
                    Set(recipe, "<NewItem>k__BackingField", soup).Recipe[fish] = 2;
                    POBAssets.RegisterAsset("cb_soup_recipe", recipe);
                    SaveUtilities.SetCatBarStock("cb_fish", 3);
                    SaveUtilities.SetCatBarStock("cb_milk", 1);

                    var element = new GameObject("StockElement");
                    element.SetActive(false);
                    var prefab = element.AddComponent<CatBarStockElement>();
                    Set(prefab, "button", element.AddComponent<Button>());
                    Set(prefab, "amountText", Child<TextMeshProUGUI>(prefab, "Amount"));
                    var host = new GameObject("Kitchen");
                    host.SetActive(false);
                    var kitchen = host.AddComponent<CatBarKitchenPanel>();
                    var confirm = Child<Button>(kitchen, "Confirm");
                    Set(kitchen, "elementPrefab", prefab);
                    Set(kitchen, "layout", Child<RectTransform>(kitchen, "Layout"));
                    Set(kitchen, "desText", Child<TextMeshProUGUI>(kitchen, "Description"));
                    var recipeButton = Child<Button>(kitchen, "Recipe");
                    Child<TextMeshProUGUI>(recipeButton, "Label");
                    Set(kitchen, "recipeButton", recipeButton);
                    Set(kitchen, "confirmButton", confirm);
                    host.SetActive(true);
                    var init = kitchen.InitAsync();
                    for (var i = 0; i < 10 && !init.GetAwaiter().IsCompleted; i++) EngineLoop.Tick();
                    kitchen.OnEnter();

                    var elements = kitchen.GetComponentsInChildren<CatBarStockElement>();
                    Button Pick(string id) => (Button)typeof(CatBarStockElement).GetField("button", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                        .GetValue(elements.Single(e => ((CatBarItem)typeof(CatBarStockElement).GetField("item", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(e)).ID == id));
                    Assert.Equal(2, elements.Length);

                    // Two fish and a milk is not the recipe: nothing is cooked, nothing taken.
                    Pick("cb_fish").onClick.Invoke();
                    Pick("cb_fish").onClick.Invoke();
                    Pick("cb_milk").onClick.Invoke();
                    Pick("cb_milk").onClick.Invoke();
                    confirm.onClick.Invoke();
                    Assert.Equal(new Dictionary<string, int> { ["cb_fish"] = 3, ["cb_milk"] = 1 }, SaveUtilities.CatBarStock);

                    // Picks stop at the stock; three fish cook one soup from two of them, and the one fish left cooks nothing.
                    kitchen.OnExit();
                    kitchen.OnEnter();
                    elements = kitchen.GetComponentsInChildren<CatBarStockElement>();
                    for (var i = 0; i < 4; i++) Pick("cb_fish").onClick.Invoke();
                    confirm.onClick.Invoke();
                    Assert.Equal(new Dictionary<string, int> { ["cb_fish"] = 1, ["cb_milk"] = 1, ["cb_soup"] = 1 }, SaveUtilities.CatBarStock);
                    kitchen.OnExit();
                    kitchen.OnEnter();
                    elements = kitchen.GetComponentsInChildren<CatBarStockElement>();
                    Pick("cb_fish").onClick.Invoke();
                    Pick("cb_fish").onClick.Invoke();
                    confirm.onClick.Invoke();
                    Assert.Equal(1, SaveUtilities.CatBarStock["cb_fish"]);

                    // The stock is saved: a fresh load reads it back.
                    SaveUtilities.SetCatBarStock("cb_fish", 9);
                    SaveUtilities.LoadCatBarStock();
                    Assert.Equal(1, SaveUtilities.CatBarStock["cb_fish"]);
                    kitchen.OnExit();
                }
                finally
                {
                    foreach (var (type, keys) in POBAssets.Cache.ToList())
                        foreach (var key in keys.Keys.ToList())
                            if (!registered.TryGetValue(type, out var old) || !old.Contains(key)) keys.Remove(key);
                    foreach (var id in SaveUtilities.CatBarStock.Keys.ToList()) SaveUtilities.SetCatBarStock(id, 0);
                }
            });
        }
    }
}
