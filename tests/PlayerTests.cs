/*
 * Builders assemble the player, the HUD, the panel manager, the camera rig and single panels the
 * way their prefabs do. Tests then drive the score panel, card selector rerolls, the training
 * service, weapon-event cleanup and console cheats through them. Each builder fills an inactive
 * root and activates it last, so components wake with their fields and children in place. Panel
 * loads one prefab through a temporary addressable entry and pumps EngineLoop until loading
 * finishes. Unload clears the registered panels and the configs a test set up, and static values a
 * test changes are restored in finally blocks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Cinemachine;
using DALROVO;
using DALROVO.CoreSystem;
using DALROVO.CoreSystem.StatsSystem;
using DALROVO.Item;
using DALROVO.Weapons;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.UI;
using Xunit;
using static Tests.EntityTests;

namespace Tests
{
    public class PlayerTests
    {
        // The player's class (Class2, tier I unlocked, its skill and ultimate) and the player data, as the assets data holds
        // them for the Player's Start.
        internal static void HeroClass()
        {
            // Set assigns named members and returns its target, so here the assets data gets a
            // fresh PlayerData.
            var assets = Set(ConfigInitSingleton<POBAssetsData>.Current, ("PlayerData", ScriptableObject.CreateInstance<PlayerData>()));
            var tier = Set(new ClassTierData(), ("SkillData", ScriptableObject.CreateInstance<SkillDataSO>()), ("UltimateData", ScriptableObject.CreateInstance<SkillDataSO>()), ("InitUnlock", true));
            assets.ClassData[PlayerClassType.Class2] = Set(ScriptableObject.CreateInstance<ClassData>(), ("tiers", new Dictionary<ClassTier, ClassTierData> { [ClassTier.I] = tier }));
        }

        // The player as its prefab is built: a tagged root, its Core child with the core components,
        // the animator on its sprite and the two weapons the core imports, the inventory; the Player
        // component wakes last and finds them. Its Start (class, states) needs a class in the assets data.
        internal static Player Hero(params (StatType type, float value)[] baseStats)
        {
            var root = new GameObject("Player") { tag = "Player" };
            // The root stays inactive while the hierarchy is filled in, so no component wakes
            // before the ones it looks up exist.
            root.SetActive(false);
            // Frame builds the Core child with these base stats; its Sprite child then gets the
            // animator and the animation event handler.
            var core = Frame(root, baseStats);
            var sprite = core.transform.Find("Sprite").gameObject;
            sprite.AddComponent<Animator>();
            sprite.AddComponent<PlayerAnimationEventHandler>();
            foreach (var hand in new[] { "Primary", "Secondary" })
            {
                var weapon = new GameObject(hand);
                weapon.transform.SetParent(core.transform);
                SpriteRenderer Sprite() => new GameObject("Sprite").AddComponent<SpriteRenderer>();
                // Each hand gets a Weapon whose fields take its event handler, its animator, three
                // sprite renderers and a light; each Sprite() call makes a new GameObject.
                Set(weapon.AddComponent<Weapon>(), ("AnimationEventHandler", weapon.AddComponent<WeaponAnimationEventHandler>()), ("Anim", weapon.AddComponent<Animator>()),
                    ("BaseSpriteRenderer", Sprite()), ("WeaponSpriteRenderer", Sprite()), ("OptionalSpriteRenderer", Sprite()), ("WeaponLight", new GameObject("Light").AddComponent<Light>()));
            }
            // The inventory goes on the Core object, and Player is added last so activating the
            // root wakes it after everything else is in place.
            core.gameObject.AddComponent<PlayerInventory>();
            var player = root.AddComponent<Player>();
            root.SetActive(true);
            return player;
        }

        internal static T Child<T>(Component parent, string name) where T : Component
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            // A new GameObject already has a Transform, so for Transform the existing one is
            // returned; any other type is added to the child.
            return typeof(T) == typeof(Transform) ? (T)(Component)child.transform : child.AddComponent<T>();
        }

        // The HUD (which the panel loader needs first) and the panel manager with the parents and navigation bar its prefab wires.
        internal static PanelManager PanelManagerWithHud()
        {
            var hud = new GameObject("HUD", typeof(Canvas));
            // The HUD is built inactive and activated only after its six fields are set; the UI
            // canvas below follows the same pattern, and the HUD is ready before the panel
            // manager.
            hud.SetActive(false);
            var bars = hud.AddComponent<POBHUDManager>();
            Set(bars, ("hudCanvasGroup", Child<CanvasGroup>(bars, "Bars")), ("resourcesLayout", Child<CanvasGroup>(bars, "Resources")), ("versionText", Child<TextMeshProUGUI>(bars, "Version")),
                ("conditionGroup", Child<CanvasGroup>(bars, "Condition")), ("levelText", Child<TextMeshProUGUI>(bars, "Level")), ("difficultyText", Child<TextMeshProUGUI>(bars, "Difficulty")));
            hud.SetActive(true);
            var ui = new GameObject("UI", typeof(Canvas));
            ui.SetActive(false);
            var manager = ui.AddComponent<PanelManager>();
            // Screen and Overlay become the panel parents, and the navigation and help objects are
            // plain children.
            Set(manager, ("screenTransform", Child<RectTransform>(manager, "Screen")), ("overlayTransform", Child<RectTransform>(manager, "Overlay")),
                ("navigatePanel", Child<Transform>(manager, "Navigate").gameObject), ("helpInfoButton", Child<Transform>(manager, "Help").gameObject));
            ui.SetActive(true);
            return manager;
        }

        // The camera rig of the first scene: the camera with its brain, a main and a static virtual camera.
        internal static void CameraRig()
        {
            var cameras = new GameObject("Cameras");
            // The rig stays inactive until the camera with its brain and both virtual cameras,
            // each with a framing transposer, are in place.
            cameras.SetActive(false);
            var rig = cameras.AddComponent<CameraManager>();
            Child<Camera>(rig, "Camera").gameObject.AddComponent<CinemachineBrain>();
            Child<CinemachineVirtualCamera>(rig, "Main").AddCinemachineComponent<CinemachineFramingTransposer>();
            Child<CinemachineVirtualCamera>(rig, "Static").AddCinemachineComponent<CinemachineFramingTransposer>();
            cameras.SetActive(true);
        }

        // The panel manager and HUD of the first scene, with one panel prefab loaded from its config entry.
        internal static T Panel<T>(POBPanelKey key, Action<T> wire) where T : BasePanel
        {
            // The button and text configs become current before any panel wakes, and an
            // EventSystem exists for the buttons.
            ScriptableObject.CreateInstance<ButtonUIConfig>().InitializeCurrent();
            ScriptableObject.CreateInstance<TextConfig>().InitializeCurrent();
            new GameObject("EventSystem").AddComponent<UnityEngine.EventSystems.EventSystem>();
            var manager = PanelManagerWithHud();
            var prefab = new GameObject(key.ToString());
            // The prefab stays inactive while wire sets its fields, with PanelKey already set.
            prefab.SetActive(false);
            wire(Set(prefab.AddComponent<T>(), ("PanelKey", key)));
            var guid = Guid.NewGuid().ToString("N");
            // The prefab is registered in the addressable catalog under a new GUID, which the
            // entry's AssetReferenceT names so the loader can resolve it.
            AddressableCatalog.Add(guid, prefab, guid);
            var entry = Set(new PanelPrefabEntry(), ("PanelKey", key), ("ParentType", UIPanelParentType.Overlay), ("PrefabReference", new AssetReferenceT<GameObject>(guid)));
            // The panel config holds only this entry, parented to the overlay.
            Set(ScriptableObject.CreateInstance<UIPanelConfig>(), ("panelEntries", new List<PanelPrefabEntry> { entry })).InitializeCurrent();
            var task = manager.LoadDeferredPanelsAsync();
            // Loading runs on the engine loop: up to ten ticks are pumped until it completes, and
            // GetResult then surfaces any exception.
            for (var i = 0; i < 10 && !task.GetAwaiter().IsCompleted; i++) EngineLoop.Tick();
            task.GetAwaiter().GetResult();
            // The catalog entry is dropped once loading is done, while the registered panel stays.
            AddressableCatalog.Remove(guid);
            // Returns null when the key did not register a panel.
            return manager.TryGetRegisteredPanel(key, out var panel) ? (T)panel : null;
        }

        // Closes the panels, lets go of the registered ones and the configs the scene set up.
        internal static void Unload(params Type[] configs)
        {
            PanelManager.Instance.CloseAllPanel();
            EngineLoop.Tick();   // a selector tells the router it closed a frame later
            ((System.Collections.IDictionary)typeof(PanelManager).GetField("registerPanels", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
            foreach (var config in new[] { typeof(ButtonUIConfig), typeof(TextConfig), typeof(UIPanelConfig) }.Concat(configs))
                typeof(ConfigInitSingleton<>).MakeGenericType(config).GetProperty("Current").SetValue(null, null);
            Time.timeScale = 1f;
            EngineLoop.Reset();
        }

        [Fact]
        public void AClassIsAvailableOnlyWithATierEntry()
        {
            Assert.True(Set(ScriptableObject.CreateInstance<ClassData>(), ("tiers", new Dictionary<ClassTier, ClassTierData> { [ClassTier.I] = new ClassTierData() })).Available);
            Assert.False(ScriptableObject.CreateInstance<ClassData>().Available);
        }

        [Fact]
        public void TheScorePanelPaysTheDifficultyBonusPerRoomIntoThePlayersResources()
        {
            Scene();
            var settings = ScriptableObject.CreateInstance<DifficultySettingsConfig>();
            // The current difficulty pays 5 scrap and 0 BloodSample per room.
            settings.DefaultDifficultyBounus[DifficultyPanel.CurrentDifficultyType] = new Dictionary<ResourceType, int> { [ResourceType.Scrap] = 5, [ResourceType.BloodSample] = 0 };
            settings.InitializeCurrent();
            // The room count is a private static field; it is set by reflection and reset to 0 in
            // finally.
            var rooms = typeof(POBSceneManager).GetField("totalRoomCount", BindingFlags.NonPublic | BindingFlags.Static);
            Panel<ScorePanel>(POBPanelKey.ScorePanel, prefab =>
            {
                Button Labelled(string name)
                {
                    var button = Child<Button>(prefab, name);
                    Child<TextMeshProUGUI>(button, "Label");
                    return button;
                }
                Set(prefab, ("info", Child<TextMeshProUGUI>(prefab, "Info")), ("damageText", Child<TextMeshProUGUI>(prefab, "Damage")),
                    ("restartButton", Labelled("Restart")), ("bugReportButton", Labelled("Bug")), ("copySeedButton", Labelled("Seed")));
            });
            var player = Hero((StatType.Health, 100));
            var held = player.Inventory.ResourceInventory.CurrentResources;
            try
            {
                rooms.SetValue(null, 4);
                held[ResourceType.Scrap] = 3;
                Assert.True(PanelManager.Instance.OpenRegisteredPanel(POBPanelKey.ScorePanel));
                // The payout is 4 rooms times 5 scrap, which is 20, plus the 3 already held,
                // giving 23; the 0 BloodSample bonus leaves that resource at 0 or absent.
                Assert.Equal(23, held[ResourceType.Scrap]);
                Assert.Equal(0, held.GetValueOrDefault(ResourceType.BloodSample));
            }
            finally
            {
                rooms.SetValue(null, 0);
                Unload(typeof(DifficultySettingsConfig));
            }
        }

        [Fact]
        public void TheCardSelectorsSecondRerollIsPaidAndARefusedPaymentKeepsTheRerollLeft()
        {
            Scene();
            // The talents go straight into POBAssets' private static id map so that lookups by
            // these IDs find them; they are removed again in finally.
            var talentIds = (Dictionary<string, TalentDataSO>)typeof(POBAssets).GetField("talentById", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var talents = new[] { "T_REROLL", "T_REROLL_2" }.Select(id => Set(ScriptableObject.CreateInstance<TalentDataSO>(), ("ID", id), ("MaxStacks", 1))).ToArray();
            foreach (var talent in talents) talentIds[talent.ID] = talent;
            Set(ScriptableObject.CreateInstance<TalentConfig>(), ("ReRollTalent", new TalentID("T_REROLL")), ("ReRollTalent_2", new TalentID("T_REROLL_2")), ("SellCardTalent", new TalentID("T_SELL"))).InitializeCurrent();
            var selector = ScriptableObject.CreateInstance<SelectorConfig>();
            // The second reroll costs 30 coins.
            selector.ReRollCard_2_Resource[ResourceType.Coin] = 30;
            selector.DefaultRarityChance[ItemRarity.I] = 1;
            selector.InitializeCurrent();
            var cards = ScriptableObject.CreateInstance<CardConfig>();
            // One card per series gives the selector cards to draw.
            foreach (var series in new[] { ItemSeries.Negative, ItemSeries.Drunkenness, ItemSeries.Cocktail, ItemSeries.Stats })
                cards.CardData["C_" + series] = Set(ScriptableObject.CreateInstance<CardDataSO>(), ("ID", "C_" + series), ("ItemSeries", series));
            cards.InitializeCurrent();
            ScriptableObject.CreateInstance<DifficultySettingsConfig>().InitializeCurrent();
            var previousRng = RngUtility.CardRng;
            // A seeded card RNG makes the draws repeatable; the previous RNG is restored in
            // finally.
            RngUtility.CardRng = new System.Random(1);
            var panel = Panel<CardSelectorPanel>(POBPanelKey.CardSelectorPanel, prefab =>
            {
                var card = new GameObject("Card", typeof(Button));
                Set(card.AddComponent<CardSelectorInfo>(), ("newIcon", new GameObject("New")));
                var reroll = Child<Button>(prefab, "Reroll");
                Child<TextMeshProUGUI>(reroll, "Price");
                Set(prefab, ("cardTemplate", card.GetComponent<CardSelectorInfo>()), ("cardLayout", Child<Transform>(prefab, "Cards")), ("reRollButton", reroll),
                    ("sellButton", Child<Button>(prefab, "Sell")), ("inventoryButton", Child<Button>(prefab, "Inventory")));
            });
            // TextConfig becomes current inside Panel, so the rarity colour can only be set after
            // it.
            ConfigInitSingleton<TextConfig>.Current.RarityImages[ItemRarity.I] = Color.white;
            var player = Hero((StatType.Health, 100));
            var held = player.Inventory.ResourceInventory.CurrentResources;
            var reroll = panel.transform.Find("Reroll").GetComponent<Button>();
            try
            {
                // Both reroll talents are added to the player through AddTalentEvent.
                foreach (var talent in talents) SubjectEvent<AddTalentEvent, Core, TalentDataSO>.Trigger(player.Core, talent);
                Assert.True(GameplaySelectionPanelRouter.TryOpenCardSelection(CardSelectionRequest.ForRandomCards(player.Core, CardSelectType.Cards, null)));
                Assert.Same(panel, PanelManager.CurrentPanel);
                string Price() => reroll.GetComponentInChildren<TMP_Text>().text;
                // The price label is empty before any reroll.
                Assert.Equal("", Price());
                reroll.onClick.Invoke();   // the first reroll is free
                // After the free reroll, the label shows the 30-coin price.
                Assert.Contains("30", Price());
                held[ResourceType.Coin] = 20;
                reroll.onClick.Invoke();   // 20 coins can't pay 30: nothing is spent, the reroll stays
                Assert.Equal((20, true), (held[ResourceType.Coin], reroll.gameObject.activeSelf));
                held[ResourceType.Coin] = 45;
                reroll.onClick.Invoke();
                // Paying 30 from 45 leaves 15 coins, and with no rerolls left the button is
                // hidden.
                Assert.Equal((15, false), (held[ResourceType.Coin], reroll.gameObject.activeSelf));
            }
            finally
            {
                RngUtility.CardRng = previousRng;
                foreach (var talent in talents) talentIds.Remove(talent.ID);
                Unload(typeof(TalentConfig), typeof(SelectorConfig), typeof(CardConfig), typeof(DifficultySettingsConfig));
            }
        }

        [Fact]
        public void TheTrainingServiceGrantsHealsAndResetsDummiesOnlyInTheTrainingRoom()
        {
            Scene();
            var player = Hero((StatType.Health, 100));
            // The dummy's base health is 500.
            var dummy = Body("Dummy", 500, EntityType.Dummy);
            var (held, dummyHealth) = (player.Inventory.ResourceInventory.CurrentResources, dummy.GetCoreComponent<Stats>().Health);
            // The room type is set by reflection through the property and restored in finally.
            var room = typeof(POBSceneManager).GetProperty(nameof(POBSceneManager.CurrentRoomType));
            var previous = POBSceneManager.CurrentRoomType;
            // Each round damages the player from 100 to 40 and sets the dummy to 100 before the
            // three service calls.
            void Train()
            {
                player.Stats.DecreaseCurrent(StatType.Health, 60);
                dummyHealth.SetCurrent(100);
                TrainingService.AddCoins();
                TrainingService.Heal();
                TrainingService.ResetDummies();
            }
            try
            {
                Train();
                // Outside the training room the calls change nothing: no coins, the player at 40
                // and the dummy at 100.
                Assert.Equal((0, 40f, 100f), (held.GetValueOrDefault(ResourceType.Coin), player.Stats.Health.CurrentValue, dummyHealth.CurrentValue));
                room.SetValue(null, RoomType.TrainingRoom);
                Train();
                // In the training room, coins and forge tokens are set to 99999.
                Assert.Equal((99999, 99999), (held[ResourceType.Coin], held[ResourceType.ForgeToken]));
                // The player is healed to its 100 max, and the dummy is reset to its 500 base.
                Assert.Equal((100f, 500f), (player.Stats.Health.CurrentValue, dummyHealth.CurrentValue));
                Assert.True(dummy.Root.activeInHierarchy);
                TrainingService.ClearEnemies();   // the dummy goes, the player stays
                // A tick lets the clear take effect.
                EngineLoop.Tick();
                Assert.Equal((false, true), (dummy.Root.activeInHierarchy, player.gameObject.activeInHierarchy));
            }
            finally
            {
                room.SetValue(null, previous);
                // Clears the service's context so later tests don't see it.
                TrainingService.ClearContext();
            }
        }

        [Fact]
        public void ADestroyedPlayersAttackStatesLeaveItsWeaponEvents()
        {
            Scene();
            HeroClass();
            var player = Hero((StatType.Health, 100));
            EngineLoop.Tick();   // Start builds the states
            var core = player.Core;
            // A listener is keyed by the (core, slot) pair together with the event type.
            bool Listened(WeaponType slot) => POBEventManager.EventDictionary.ContainsKey(((core, slot), typeof(AfterAddWeaponEvent)));
            Assert.True(Listened(WeaponType.Primary) && Listened(WeaponType.Secondary));
            UnityEngine.Object.Destroy(player.gameObject);
            // The destruction happens on this tick; after it, neither slot has a listener.
            EngineLoop.Tick();
            Assert.False(Listened(WeaponType.Primary) || Listened(WeaponType.Secondary));
        }

        [Fact]
        public void ConsoleCheatsRaiseAndHealThePlayersStatsAndEachClearRemovesOnlyItsOwnModifiers()
        {
            Scene();
            // The base stats are health 100, blood energy 50, shield 10 and poise 20.
            var stats = Hero((StatType.Health, 100), (StatType.BloodEnergy, 50), (StatType.Shield, 10), (StatType.Poise, 20)).Stats;
            QFSW.QC.QuantumConsoleProcessor.GenerateCommandTable();
            (float, float) Health() => (stats.Health.CurrentValue, stats.Health.MaxValue);
            stats.DecreaseCurrent(StatType.Health, 70);
            // Health goes from 100 down to 30, and SetYueHealth 20 adds 20, giving 50 of 100.
            Start.Program.Execute("SetYueHealth 20");
            Assert.Equal((50f, 100f), Health());
            // HealYue fills health to its max, and blood energy stays at 50.
            Start.Program.Execute("HealYue");
            Assert.Equal((100f, 100f), Health());
            Assert.Equal(50f, stats.BloodEnergy.CurrentValue);

            // GodMode with 9 raises each checked stat tenfold here: health from 100 to 1000, blood
            // energy from 50 to 500 and poise from 20 to 200.
            Start.Program.Execute("GodMode true 9");
            Assert.Equal((1000f, 1000f), Health());
            Assert.Equal((500f, 500f), (stats.BloodEnergy.CurrentValue, stats.BloodEnergy.MaxValue));
            Assert.Equal(200f, stats.GetMax(StatType.Poise));
            // AddStat Health 1 doubles the max again, from 1000 to 2000.
            Start.Program.Execute("AddStat Health 1");
            Assert.Equal(2000f, stats.Health.MaxValue);
            Start.Program.Execute("ClearConsoleStats");
            // Clearing removes only the AddStat modifier, so GodMode's tenfold stays.
            Assert.Equal(1000f, stats.Health.MaxValue);
            Start.Program.Execute("AddStat Health 50 Flat");
            Start.Program.Execute("GodMode false");
            // A flat 50 with GodMode off gives 100 + 50 = 150, with current health matching the
            // max.
            Assert.Equal((150f, 150f), Health());
            Start.Program.Execute("ClearConsoleStats");
            // Clearing the flat bonus brings health back to 100 of 100.
            Assert.Equal((100f, 100f), Health());
        }
    }
}
