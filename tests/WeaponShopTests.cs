using System;
using System.Collections.Generic;
using DALROVO;
using DALROVO.CoreSystem;
using DALROVO.UI;
using DALROVO.Weapons;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using static Tests.EntityTests;
using static Tests.PlayerTests;

namespace Tests
{
    public class WeaponShopTests
    {
        private static WeaponDataSO Weapon(string id) =>
            Set(ScriptableObject.CreateInstance<WeaponDataSO>(), ("ID", id), ("WeaponType", WeaponType.Primary), ("Rarity", ItemRarity.I));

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

        [Fact]
        public void AHeldRerollPaysThePriceAndReplacesTheHeldWeaponWithAnotherOfItsType()
        {
            var previousPath = Environment.GetEnvironmentVariable("GAME_DATA_PATH");
            var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "reroll-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("GAME_DATA_PATH", folder);
            Scene();
            var config = ScriptableObject.CreateInstance<WeaponConfig>();
            config.ReAffixesPrice[ResourceType.Scrap] = 10;
            config.InitializeCurrent();
            ScriptableObject.CreateInstance<SelectorConfig>().InitializeCurrent();
            var weapons = WeaponDataProvider.RegisterRuntimeWeapons("test", new[] { Weapon("W_OLD"), Weapon("W_NEW") });
            var panel = Panel<WeaponRerollPanel>(POBPanelKey.WeaponRerollPanel, prefab => Set(prefab, ("weaponInfoPrefab", Card()), ("layout", Child<Transform>(prefab, "Layout"))));
            ConfigInitSingleton<TextConfig>.Current.RarityImages[ItemRarity.I] = Color.white;
            var player = Hero((StatType.Health, 100));
            var held = player.Inventory.ResourceInventory.CurrentResources;
            var inventory = player.Inventory.WeaponInventory.CurrentStatus;
            try
            {
                var old = new WeaponStatus();
                old.SetData(WeaponDataProvider.LoadWeaponAsync("W_OLD").GetAwaiter().GetResult());
                SubjectEvent<AddWeaponEvent, Core, WeaponStatus>.Trigger(player.Core, old);
                var completed = 0;
                Assert.True(ConsoleCode.RequestWeaponRerollPanel(player.Core, () => completed++));
                Assert.Same(panel, PanelManager.CurrentPanel);
                var card = panel.GetComponentInChildren<WeaponSelectorInfoUI>();
                void Hold()
                {
                    card.SelectButton.GetComponent<EventTrigger>().OnPointerDown(new PointerEventData(EventSystem.current));
                    EngineLoop.Run(1f);
                }
                held[ResourceType.Scrap] = 5;
                Hold();   // 5 scrap can't pay 10: nothing is spent, the weapon stays
                Assert.Equal((5, "W_OLD", 0), (held[ResourceType.Scrap], inventory[WeaponType.Primary].WeaponId, completed));
                held[ResourceType.Scrap] = 12;
                Hold();
                Assert.Equal((2, "W_NEW", 1), (held[ResourceType.Scrap], inventory[WeaponType.Primary].WeaponId, completed));
            }
            finally
            {
                weapons.Dispose();
                Unload(typeof(WeaponConfig), typeof(SelectorConfig));
                Environment.SetEnvironmentVariable("GAME_DATA_PATH", previousPath);
                if (System.IO.Directory.Exists(folder)) System.IO.Directory.Delete(folder, true);
            }
        }
    }
}
