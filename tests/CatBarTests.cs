/*
 * Checks the cat bar's kitchen and menu panels against the saved stock. Items are registered as
 * assets with a starting stock, and panels are built from game objects with their non-public
 * fields set by name. Stock elements are clicked through reflection, and the stock and menu
 * dictionaries are compared after each step. Every test runs in a fresh data folder and afterwards
 * removes the assets it added, zeroes the stock and empties the menu.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DALROVO;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static Tests.PlayerTests;
using static Tests.DialogueTests;

namespace Tests
{
    // The cat bar's kitchen and menu panels over the saved stock, the way their stock elements drive them.
    public class CatBarTests
    {
        /// <summary>
        /// Instance, non-public flags, used to reach the panels' and elements' hidden fields.
        /// </summary>
        private const BindingFlags Fields = BindingFlags.Instance | BindingFlags.NonPublic;

        private static CatBarItem Item(string id, int stock)
        {
            // The item's ID is written straight into the ID property's backing field by name, and
            // the item is registered under that same id with the given stock.
            var item = Set(ScriptableObject.CreateInstance<CatBarItem>(), "<ID>k__BackingField", id);
            item.name = id;
            POBAssets.RegisterAsset(id, item);
            SaveUtilities.SetCatBarStock(id, stock);
            return item;
        }

        // A fresh save folder with the configs and managers the panels use; the items registered here are dropped after.
        private static void InCatBar(Action body) => SaveTests.InFreshDataFolder(_ =>
        {
            // Snapshots the asset keys of each type before the test, so the cleanup below removes
            // only keys the test added.
            var registered = POBAssets.Cache.ToDictionary(kv => kv.Key, kv => kv.Value.Keys.ToList());
            try
            {
                ScriptableObject.CreateInstance<ButtonUIConfig>().InitializeCurrent();
                ScriptableObject.CreateInstance<TextConfig>().InitializeCurrent();
                // A menu amount of 2 gives the menu panel two slots, which is why the soup finds
                // no room and the total reads "2/2".
                Set(ScriptableObject.CreateInstance<POBAssetsData>(), "<MenuAmount>k__BackingField", 2).InitializeCurrent();
                new GameObject("EventSystem").AddComponent<EventSystem>();
                new GameObject("Assets").AddComponent<DALROVO.AssetsSystem.AssetsManager>();
                body();
            }
            finally
            {
                foreach (var (type, assets) in POBAssets.Cache.ToList())
                    foreach (var key in assets.Keys.ToList())
                        if (!registered.TryGetValue(type, out var old) || !old.Contains(key)) assets.Remove(key);
                // Stock is set to 0 for every id rather than removed.
                foreach (var id in SaveUtilities.CatBarStock.Keys.ToList()) SaveUtilities.SetCatBarStock(id, 0);
                SaveUtilities.CatBarMenu.Clear();
            }
        });

        // The panel as its prefab wires it: a stock element prefab, its layout, the confirm and clear buttons; set up by InitAsync.
        private static T Panel<T>(Action<T> wire) where T : CatBarPanelBase
        {
            var element = new GameObject("StockElement");
            // The stock element prefab stays inactive; its button and amount text are wired before
            // any copy is made.
            element.SetActive(false);
            var prefab = element.AddComponent<CatBarStockElement>();
            Set(Set(prefab, "button", element.AddComponent<Button>()), "amountText", Child<TextMeshProUGUI>(prefab, "Amount"));
            var host = new GameObject(typeof(T).Name);
            host.SetActive(false);
            var panel = host.AddComponent<T>();
            Set(Set(Set(Set(panel, "elementPrefab", prefab), "layout", Child<RectTransform>(panel, "Layout")), "confirmButton", Child<Button>(panel, "Confirm")),
                "clearButton", Child<Button>(panel, "Clear"));
            // The caller's wiring runs before the host is activated, so panel-specific fields are
            // in place when it switches on.
            wire(panel);
            host.SetActive(true);
            var init = panel.InitAsync();
            // InitAsync is given up to ten ticks; the panel is returned whether or not it has
            // finished.
            for (var i = 0; i < 10 && !init.GetAwaiter().IsCompleted; i++) EngineLoop.Tick();
            return panel;
        }

        /// <summary>
        /// Invokes the panel's button the way a click would, by reading its non-public field.
        /// </summary>
        private static void Press(CatBarPanelBase panel, string button) => ((Button)typeof(CatBarPanelBase).GetField(button, Fields).GetValue(panel)).onClick.Invoke();

        // A click on the stock element that shows the item.
        private static void Pick(CatBarPanelBase panel, string id)
        {
            // Elements maps each shown stock element to its item; Single throws unless exactly one
            // element shows the id.
            var elements = (Dictionary<CatBarStockElement, CatBarItem>)typeof(CatBarPanelBase).GetField("elements", Fields).GetValue(panel);
            ((Button)typeof(CatBarStockElement).GetField("button", Fields).GetValue(elements.Single(kv => kv.Value.ID == id).Key)).onClick.Invoke();
        }

        [Fact]
        public void TheKitchenCooksOnlyAnExactRecipeAndTakesItsIngredientsFromTheStock() => InCatBar(() =>
        {
            // The starting stock is fish 3, milk 1, soup 0, and the recipe turns 2 fish into one
            // soup.
            var (fish, _, soup) = (Item("cb_fish", 3), Item("cb_milk", 1), Item("cb_soup", 0));
            var recipe = ScriptableObject.CreateInstance<CatBarRecipe>();
            Set(recipe, "<NewItem>k__BackingField", soup).Recipe[fish] = 2;
            POBAssets.RegisterAsset("cb_soup_recipe", recipe);
            var kitchen = Panel<CatBarKitchenPanel>(panel =>
            {
                var recipeButton = Child<Button>(panel, "Recipe");
                Child<TextMeshProUGUI>(recipeButton, "Label");
                Set(Set(panel, "recipeButton", recipeButton), "desText", Child<TextMeshProUGUI>(panel, "Description"));
            });
            var stock = new Dictionary<string, int> { ["cb_fish"] = 3, ["cb_milk"] = 1, ["cb_soup"] = 0 };

            // Two fish and a milk is not the recipe: nothing is cooked, nothing taken.
            kitchen.OnEnter();
            // Milk has a stock of 1, so the second milk pick adds nothing: the pick is 2 fish and
            // 1 milk, which is not the recipe.
            foreach (var id in new[] { "cb_fish", "cb_fish", "cb_milk", "cb_milk" }) Pick(kitchen, id);
            Press(kitchen, "confirmButton");
            Assert.Equal(stock, SaveUtilities.CatBarStock);
            kitchen.OnExit();

            // Picks stop at the stock; three fish cook one soup from two of them, and the one fish left cooks nothing.
            kitchen.OnEnter();
            // Four fish picks stop at the stock of 3; cooking uses 2, leaving fish 1 and soup 1.
            for (var i = 0; i < 4; i++) Pick(kitchen, "cb_fish");
            Press(kitchen, "confirmButton");
            (stock["cb_fish"], stock["cb_soup"]) = (1, 1);
            Assert.Equal(stock, SaveUtilities.CatBarStock);
            kitchen.OnExit();
            kitchen.OnEnter();
            // With one fish left, the second pick is refused, so one fish is offered and the
            // recipe's 2 is not met.
            Pick(kitchen, "cb_fish");
            Pick(kitchen, "cb_fish");
            Press(kitchen, "confirmButton");
            Assert.Equal(stock, SaveUtilities.CatBarStock);
            kitchen.OnExit();

            // The stock is saved: a fresh load reads it back.
            SaveUtilities.SetCatBarStock("cb_fish", 9);
            SaveUtilities.LoadCatBarStock();
            Assert.Equal(stock, SaveUtilities.CatBarStock);
        });

        [Fact]
        public void TheMenuTakesAWholeStockIntoAFreeSlotAndClearingGivesItBack() => InCatBar(() =>
        {
            Item("cb_fish", 3);
            Item("cb_milk", 1);
            Item("cb_soup", 2);
            var total = default(TextMeshProUGUI);
            var menu = Panel<CatBarMenuPanel>(panel =>
            {
                // The menu slot prefab is a loose object, not placed under the panel.
                var slot = new GameObject("MenuSlot").AddComponent<CatBarMenuElement>();
                Set(slot, "menuText", Child<TextMeshProUGUI>(slot, "Text"));
                var reduction = Child<RectTransform>(panel, "Reduction");
                Child<TextMeshProUGUI>(reduction, "Text");
                Child<Button>(reduction, "Close");
                total = Child<TextMeshProUGUI>(panel, "Total");
                Set(Set(Set(Set(panel, "menuPrefab", slot), "menuLayout", Child<RectTransform>(panel, "Menu")), "reductionObj", reduction.gameObject), "totalText", total);
            });
            // The exit button is set after InitAsync has already run.
            Set(menu, "exitButton", Child<Button>(menu, "Exit"));

            // Two slots: fish and milk go in whole, the soup finds no slot and stays in stock.
            menu.OnEnter();
            Pick(menu, "cb_fish");
            Pick(menu, "cb_milk");
            // Each pick moves an item's whole stock into a slot: fish 3 and milk 1 fill both
            // slots, and the soup's 2 stay in stock.
            Pick(menu, "cb_soup");
            Assert.Equal("2/2", total.text);
            Assert.Equal(new Dictionary<string, int> { ["cb_fish"] = 3, ["cb_milk"] = 1 }, SaveUtilities.CatBarMenu);
            Assert.Equal(new Dictionary<string, int> { ["cb_fish"] = 0, ["cb_milk"] = 0, ["cb_soup"] = 2 }, SaveUtilities.CatBarStock);

            // Leaving saves the menu; clearing it puts every amount back in stock.
            menu.OnExit();
            // The in-memory menu is emptied before loading, so the expected contents can only come
            // from what OnExit saved.
            SaveUtilities.CatBarMenu.Clear();
            SaveUtilities.LoadMenu();
            Assert.Equal(new Dictionary<string, int> { ["cb_fish"] = 3, ["cb_milk"] = 1 }, SaveUtilities.CatBarMenu);
            menu.OnEnter();
            // Clearing returns every menu amount to stock, restoring fish 3 and milk 1 beside the
            // untouched soup 2, and the total drops to "0/2".
            Press(menu, "clearButton");
            Assert.Empty(SaveUtilities.CatBarMenu);
            Assert.Equal("0/2", total.text);
            Assert.Equal(new Dictionary<string, int> { ["cb_fish"] = 3, ["cb_milk"] = 1, ["cb_soup"] = 2 }, SaveUtilities.CatBarStock);
            menu.OnExit();
        });
    }
}
