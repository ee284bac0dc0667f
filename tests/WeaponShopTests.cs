/*
 * Builds a weapon reroll panel and a weapon forge panel from prefabs assembled in code, and gives
 * a test hero a held primary weapon. It checks what each panel charges and what it changes on that
 * weapon. The reroll happens when the card's select button is held down through a second of engine
 * time. The forge opens only once a forge token is paid, offers two choices plus a scrap-paid
 * reroll, and puts the chosen forge on the held weapon. Release undoes the registered weapons, the
 * mod provider state and the configs each test loaded.
 */
using System;
using System.Collections.Generic;
using DALROVO;
using DALROVO.CoreSystem;
using DALROVO.ItemData;
using DALROVO.UI;
using DALROVO.Weapons;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static Tests.EntityTests;
using static Tests.PlayerTests;

namespace Tests
{
    public class WeaponShopTests
    {
        internal static WeaponDataSO Weapon(string id, ItemRarity rarity = ItemRarity.I) =>
            Set(ScriptableObject.CreateInstance<WeaponDataSO>(), ("ID", id), ("WeaponType", WeaponType.Primary), ("Rarity", rarity));

        // A weapon card as the reroll panel's prefab holds it: the select button with its selector,
        // the mod buttons with their labels, the texts and images it fills.
        private static WeaponSelectorInfoUI Card()
        {
            var card = new GameObject("Card");
            card.SetActive(false);
            var info = card.AddComponent<WeaponSelectorInfoUI>();
            GameObject Labelled(string name)
            {
                var button = Child<Button>(info, name);
                Child<TextMeshProUGUI>(button, "Label");
                return button.gameObject;
            }
            var select = Child<Button>(info, "Select");
            select.gameObject.AddComponent<POBButtonSelector>();
            Set(info, ("selectButton", select), ("upgradeCanvas", Labelled("Upgrade")), ("transformCanvas", Labelled("Transform")), ("enhancementCanvas", Labelled("Enhance")),
                ("modLayout", new GameObject("Mod")), ("newIcon", new GameObject("New")), ("title", Child<TextMeshProUGUI>(info, "Title")), ("weaponStats", Child<TextMeshProUGUI>(info, "Stats")),
                ("weaponIcon", Child<Image>(info, "Icon")), ("weaponRarity", Child<Image>(info, "Rarity")), ("selectImage", Child<Image>(info, "Selected")), ("border", Child<Image>(info, "Border")),
                ("affixButtonsParent", Child<RectTransform>(info, "Affixes")));
            return info;
        }

        // Lets go of the test's weapons, the mod pools they made ready and the scene.
        private static void Release(IDisposable weapons, params Type[] configs)
        {
            weapons.Dispose();
            // The provider's reset method is non-public, so it is invoked by reflection with no
            // target or arguments.
            typeof(WeaponModDataProvider).GetMethod("ResetForSubsystemRegistration", System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic).Invoke(null, null);
            Unload(configs);
        }

        [Fact]
        public void AHeldRerollPaysThePriceAndReplacesTheHeldWeaponWithAnotherOfItsType()
        {
            // GAME_DATA_PATH points at a fresh temp folder for this run. The finally block puts
            // back the previous value and deletes the folder.
            var previousPath = Environment.GetEnvironmentVariable("GAME_DATA_PATH");
            var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "reroll-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("GAME_DATA_PATH", folder);
            Scene();
            var config = ScriptableObject.CreateInstance<WeaponConfig>();
            // A reroll costs 10 scrap.
            config.ReAffixesPrice[ResourceType.Scrap] = 10;
            config.InitializeCurrent();
            ScriptableObject.CreateInstance<SelectorConfig>().InitializeCurrent();
            // W_NEW is the only other primary registered, so a reroll from W_OLD can only land on
            // it.
            var weapons = WeaponDataProvider.RegisterRuntimeWeapons("test", new[] { Weapon("W_OLD"), Weapon("W_NEW") });
            var panel = Panel<WeaponRerollPanel>(POBPanelKey.WeaponRerollPanel, prefab => Set(prefab, ("weaponInfoPrefab", Card()), ("layout", Child<Transform>(prefab, "Layout"))));
            // Gives rarity I, the rarity of both weapons, an entry in TextConfig's rarity images.
            ConfigInitSingleton<TextConfig>.Current.RarityImages[ItemRarity.I] = Color.white;
            var player = Hero((StatType.Health, 100));
            var held = player.Inventory.ResourceInventory.CurrentResources;
            var inventory = player.Inventory.WeaponInventory.CurrentStatus;
            try
            {
                var old = new WeaponStatus();
                old.SetData(WeaponDataProvider.LoadWeaponAsync("W_OLD").GetAwaiter().GetResult());
                // The hero holds W_OLD, added through the same event the game raises.
                SubjectEvent<AddWeaponEvent, Core, WeaponStatus>.Trigger(player.Core, old);
                var completed = 0;
                // completed counts calls of the callback passed with the request, once per
                // finished reroll.
                Assert.True(ConsoleCode.RequestWeaponRerollPanel(player.Core, () => completed++));
                Assert.Same(panel, PanelManager.CurrentPanel);
                var card = panel.GetComponentInChildren<WeaponSelectorInfoUI>();
                void Hold()
                {
                    // A pointer down with no pointer up, followed by one second of engine time, is
                    // the hold that triggers the reroll.
                    card.SelectButton.GetComponent<EventTrigger>().OnPointerDown(new PointerEventData(EventSystem.current));
                    EngineLoop.Run(1f);
                }
                held[ResourceType.Scrap] = 5;
                Hold();   // 5 scrap can't pay 10: nothing is spent, the weapon stays
                Assert.Equal((5, "W_OLD", 0), (held[ResourceType.Scrap], inventory[WeaponType.Primary].WeaponId, completed));
                held[ResourceType.Scrap] = 12;
                Hold();
                // 12 − 10 leaves 2 scrap, the slot now holds W_NEW, and the callback ran once.
                Assert.Equal((2, "W_NEW", 1), (held[ResourceType.Scrap], inventory[WeaponType.Primary].WeaponId, completed));
            }
            finally
            {
                Release(weapons, typeof(WeaponConfig), typeof(SelectorConfig));
                Environment.SetEnvironmentVariable("GAME_DATA_PATH", previousPath);
                if (System.IO.Directory.Exists(folder)) System.IO.Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void AForgeRequestIsPaidBeforeItsChoicesOpenAndTheChosenForgeGoesOnTheHeldWeapon()
        {
            Scene();
            var config = ScriptableObject.CreateInstance<WeaponConfig>();
            // Each forge reroll costs 5 scrap.
            config.ForgeReRollResource[ResourceType.Scrap] = 5;
            var forges = new List<WeaponForgeDataSO>();
            var guids = new List<string>();
            foreach (var id in new[] { "F_1", "F_2", "F_3" })
            {
                forges.Add(Set(ScriptableObject.CreateInstance<WeaponForgeDataSO>(), ("ID", id)));
                guids.Add(Guid.NewGuid().ToString("N"));
                // Each forge sits in the addressable catalog under a fresh guid, and the config's
                // forge catalog refers to it by that guid.
                AddressableCatalog.Add(guids[^1], forges[^1], guids[^1]);
                config.ForgeCatalog[id] = Set(new ForgeCatalogEntry(), ("ID", id), ("ForgeDataReference", new AssetReferenceT<WeaponForgeDataSO>(guids[^1])));
            }
            config.InitializeCurrent();
            var weapons = WeaponDataProvider.RegisterRuntimeWeapons("test", new[] { Weapon("W_OLD") });
            var panel = Panel<WeaponForgePanel>(POBPanelKey.WeaponForgePanel, prefab =>
            {
                var reroll = Child<Button>(prefab, "Reroll");
                Child<TextMeshProUGUI>(reroll, "Price");
                Set(prefab, ("forgeTemplate", new GameObject("Forge", typeof(Button)).AddComponent<WeaponForgeInfoUI>()), ("forgeLayout", Child<Transform>(prefab, "Forges")), ("reRollButton", reroll));
            });
            var player = Hero((StatType.Health, 100));
            var held = player.Inventory.ResourceInventory.CurrentResources;
            var inventory = player.Inventory.WeaponInventory.CurrentStatus;
            var previousRng = RngUtility.AffixRng;
            // A seeded affix RNG makes the offered forges repeat from run to run. The previous RNG
            // is put back in finally.
            RngUtility.AffixRng = new System.Random(1);
            try
            {
                var old = new WeaponStatus();
                old.SetData(WeaponDataProvider.LoadWeaponAsync("W_OLD").GetAwaiter().GetResult());
                SubjectEvent<AddWeaponEvent, Core, WeaponStatus>.Trigger(player.Core, old);
                void Request()
                {
                    // Each request carries a clone of the held weapon's status, yet the chosen
                    // forge is checked on the inventory's own status.
                    Assert.True(GameplaySelectionPanelRouter.TryOpenWeaponForge(new WeaponForgeRequest(player.Core, inventory[WeaponType.Primary].Clone())));
                    EngineLoop.Run(0.2f);
                }
                Request();   // no forge token: nothing is spent and the choices stay shut
                Assert.Null(PanelManager.CurrentPanel);
                // One forge token opens the choices, and 7 scrap covers one 5-scrap reroll.
                held[ResourceType.ForgeToken] = 1;
                held[ResourceType.Scrap] = 7;
                Request();
                Assert.Same(panel, PanelManager.CurrentPanel);
                var cards = panel.GetComponentsInChildren<WeaponForgeInfoUI>();
                // Two of the three forges are offered.
                Assert.Equal(2, cards.Length);
                // A third forge is left in the pool, so the reroll is offered and paid in scrap.
                var reroll = panel.transform.Find("Reroll").GetComponent<Button>();
                Assert.True(reroll.gameObject.activeSelf);
                reroll.onClick.Invoke();
                // The token went to opening the choices and 5 of the 7 scrap to the reroll.
                Assert.Equal((0, 2), (held[ResourceType.ForgeToken], held[ResourceType.Scrap]));
                cards[1].GetComponent<Button>().onClick.Invoke();
                // Choosing a card closes the panel.
                Assert.Null(PanelManager.CurrentPanel);
                var applied = inventory[WeaponType.Primary].AppliedForges;
                Assert.Single(applied);
                // Only membership is checked, not which forge the seeded rolls picked.
                Assert.Contains(applied[0], forges);
            }
            finally
            {
                RngUtility.AffixRng = previousRng;
                // Takes the guids added above back out of the addressable catalog.
                guids.ForEach(AddressableCatalog.Remove);
                Release(weapons, typeof(WeaponConfig));
            }
        }
    }
}
