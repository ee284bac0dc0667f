using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using Cinemachine;
using DALROVO;
using DALROVO.CoreSystem;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Xunit;
using Resources = System.Collections.Generic.Dictionary<ResourceType, int>;

namespace Tests
{
    public class PanelTests
    {
        private static T Set<T>(T target, string name, object value)
        {
            for (var type = target.GetType(); type != null; type = type.BaseType)
            {
                const BindingFlags flags = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;
                var field = type.GetField(name, flags) ?? type.GetField("<" + name + ">k__BackingField", flags);
                if (field == null) continue;
                field.SetValue(target, value);
                return target;
            }
            throw new MissingFieldException(name);
        }

        private static T Child<T>(Component parent, string name) where T : Component
        {
            var child = new GameObject(name);
            child.transform.SetParent(parent.transform, false);
            return typeof(T) == typeof(Transform) ? (T)(Component)child.transform : child.AddComponent<T>();
        }

        // What the game's first scene holds around the panels: the event system, the camera rig, the
        // HUD and the panel manager with the parents and navigation bar its prefab wires to it. Panel
        // prefabs come from UIPanelConfig entries through Addressables, as the deferred load expects.
        private sealed class Scene : IDisposable
        {
            public readonly PanelManager Manager;
            public readonly List<GameState> States = new List<GameState>();
            private readonly List<PanelPrefabEntry> entries = new List<PanelPrefabEntry>();
            private readonly List<string> guids = new List<string>();

            public Scene()
            {
                EngineLoop.Reset();
                ScriptableObject.CreateInstance<ButtonUIConfig>().InitializeCurrent();
                new GameObject("EventSystem").AddComponent<EventSystem>();
                var rig = new GameObject("Cameras");
                rig.SetActive(false);
                var cameras = rig.AddComponent<CameraManager>();
                Child<CinemachineVirtualCamera>(cameras, "Main").AddCinemachineComponent<CinemachineFramingTransposer>();
                Child<CinemachineVirtualCamera>(cameras, "Static").AddCinemachineComponent<CinemachineFramingTransposer>();
                rig.SetActive(true);
                var hud = new GameObject("HUD", typeof(Canvas));
                hud.SetActive(false);
                var hudManager = hud.AddComponent<POBHUDManager>();
                Set(hudManager, "hudCanvasGroup", Child<CanvasGroup>(hudManager, "Bars"));
                Set(hudManager, "resourcesLayout", Child<CanvasGroup>(hudManager, "Resources"));
                Set(hudManager, "versionText", Child<TextMeshProUGUI>(hudManager, "Version"));
                hud.SetActive(true);
                var ui = new GameObject("UI", typeof(Canvas));
                ui.SetActive(false);
                Manager = ui.AddComponent<PanelManager>();
                Set(Manager, "screenTransform", Child<RectTransform>(Manager, "Screen"));
                Set(Manager, "overlayTransform", Child<RectTransform>(Manager, "Overlay"));
                Set(Manager, "navigatePanel", Child<Transform>(Manager, "Navigate").gameObject);
                Set(Manager, "helpInfoButton", Child<Transform>(Manager, "Help").gameObject);
                ui.SetActive(true);
                GameStateEvent.OnSetChangeGameState += Record;
            }

            private void Record(object sender, GameState state) => States.Add(state);

            public T Prefab<T>(POBPanelKey key, UIPanelParentType parent = UIPanelParentType.Screen) where T : BasePanel
            {
                var go = new GameObject(key.ToString());
                go.SetActive(false);
                var guid = Guid.NewGuid().ToString("N");
                guids.Add(guid);
                AddressableCatalog.Add(key.ToString(), go, guid);
                var entry = new PanelPrefabEntry();
                Set(Set(Set(entry, "PanelKey", key), "ParentType", parent), "PrefabReference", new AssetReferenceT<GameObject>(guid));
                entries.Add(entry);
                return Set(go.AddComponent<T>(), "PanelKey", key);
            }

            public void Load()
            {
                Set(ScriptableObject.CreateInstance<UIPanelConfig>(), "panelEntries", entries).InitializeCurrent();
                var task = Manager.LoadDeferredPanelsAsync();
                for (var i = 0; i < 10 && !task.GetAwaiter().IsCompleted; i++) EngineLoop.Tick();
                task.GetAwaiter().GetResult();
            }

            public T Panel<T>(POBPanelKey key) where T : BasePanel =>
                Manager.TryGetRegisteredPanel(key, out var panel) ? (T)panel : throw new KeyNotFoundException(key.ToString());

            public void Dispose()
            {
                GameStateEvent.OnSetChangeGameState -= Record;
                Manager.CloseAllPanel();
                ((IDictionary)typeof(PanelManager).GetField("registerPanels", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
                guids.ForEach(AddressableCatalog.Remove);
                typeof(ConfigInitSingleton<UIPanelConfig>).GetProperty("Current").SetValue(null, null);
                typeof(ConfigInitSingleton<ButtonUIConfig>).GetProperty("Current").SetValue(null, null);
                Time.timeScale = 1f;
                EngineLoop.Reset();
            }
        }

        [Fact]
        public void ConfiguredPanelsRegisterHiddenAndTheConsoleOpensThemOnTheStack()
        {
            using var scene = new Scene();
            scene.Prefab<BasePanel>(POBPanelKey.PausePanel);
            scene.Prefab<BasePanel>(POBPanelKey.ScorePanel, UIPanelParentType.Overlay);
            Set(Set(scene.Prefab<BasePanel>(POBPanelKey.ConfirmPanel), "KeepTimeRunning", true), "CanPlayerClose", false);
            scene.Load();
            var manager = scene.Manager;
            var pause = scene.Panel<BasePanel>(POBPanelKey.PausePanel);
            var score = scene.Panel<BasePanel>(POBPanelKey.ScorePanel);
            var confirm = scene.Panel<BasePanel>(POBPanelKey.ConfirmPanel);
            Assert.False(pause.gameObject.activeInHierarchy);
            Assert.Equal("Overlay", score.transform.parent.name);

            Start.Program.Execute("pob-open-panel PausePanel");
            Assert.Same(pause, PanelManager.CurrentPanel);
            Assert.True(pause.gameObject.activeInHierarchy);
            Assert.Equal(0f, Time.timeScale);

            // A panel that keeps time running and may not be closed by the player goes on top.
            Assert.True(manager.OpenRegisteredPanel(POBPanelKey.ConfirmPanel));
            Assert.False(pause.GetComponent<CanvasGroup>().interactable);
            Assert.Equal(1f, Time.timeScale);
            manager.OpenPanel(pause);
            manager.PlayerClosePanel();
            Assert.False(manager.ClosePanel(POBPanelKey.PausePanel));
            Assert.Same(confirm, PanelManager.CurrentPanel);

            // The command closes the top panel, then opens the score panel by default.
            Start.Program.Execute("pob-open-panel");
            Assert.Same(score, PanelManager.CurrentPanel);
            Assert.Same(pause, manager.GetTopPanelExclude(score));
            Assert.True(manager.ClosePanel(POBPanelKey.ScorePanel));
            Assert.True(pause.GetComponent<CanvasGroup>().interactable);
            Assert.Equal(0f, Time.timeScale);
            manager.PlayerClosePanel();
            Assert.Null(PanelManager.CurrentPanel);
            EngineLoop.Run(1f);
            Assert.False(pause.gameObject.activeInHierarchy);
            Assert.Equal(new[] { GameState.UI, GameState.UI, GameState.UI, GameState.UI, GameState.UI, GameState.Gameplay }, scene.States);
        }

        // Scripted rolls in place of the run's block RNG: Next keeps the deck in order, NextDouble
        // gives the queued values.
        private sealed class Rolls : System.Random
        {
            private readonly Queue<double> values;
            public Rolls(params double[] values) => this.values = new Queue<double>(values);
            public override int Next(int minValue, int maxValue) => maxValue - 1;
            public override double NextDouble() => values.Dequeue();
        }

        private static DivinationReward[] Gold(int amount)
        {
            object reward = new DivinationReward();
            Set(Set(reward, "Type", DivinationRewardType.Gold), "IntValue", amount);
            return new[] { (DivinationReward)reward };
        }

        // The core only keys the resource events, which the player's wallet answers; it stays asleep.
        private static Core Wallet(List<string> paid, Func<bool> canPay)
        {
            var root = new GameObject("Player");
            root.SetActive(false);
            var core = Child<Core>(root.transform, "Core");
            SubjectEvent<IncreaseResourceEvent, Core, Resources>.Register(core, r => paid.Add("+" + r[ResourceType.Coin]));
            SubjectFuncEvent<DecreaseResourceEvent, Core, Resources, bool>.Register(core, r => { paid.Add((canPay() ? "-" : "refused ") + r[ResourceType.Coin]); return canPay(); });
            return core;
        }

        [Fact]
        public void TarotFlipsCostMoreEachTimeAndRewardsArePaidWhenTheLastCardIsDecided()
        {
            using var scene = new Scene();
            var prefab = scene.Prefab<TarotPanel>(POBPanelKey.TarotPanel);
            var back = new GameObject("Back", typeof(Button));
            Set(prefab, "cardPickingArea", Child<Transform>(prefab, "Picking"));
            Set(prefab, "cardBackPrefab", back);
            Set(prefab, "revealArea", Child<Transform>(prefab, "Reveal"));
            Set(prefab, "acceptButton", Child<Button>(prefab, "Accept"));
            Set(prefab, "reverseButton", Child<Button>(prefab, "Reverse"));
            scene.Load();
            var panel = scene.Panel<TarotPanel>(POBPanelKey.TarotPanel);
            var sun = Set(Set(ScriptableObject.CreateInstance<TarotCardSO>(), "UprightRewards", Gold(30)), "ReversedRewards", Gold(-30));
            var moon = Set(Set(ScriptableObject.CreateInstance<TarotCardSO>(), "UprightRewards", Gold(5)), "ReversedRewards", Gold(20));
            var paid = new List<string>();
            var funds = false;
            var core = Wallet(paid, () => funds);
            var pickup = new GameObject("Tarot").AddComponent<DALROVO.Item.TarotPickup>();
            Set(Set(Set(pickup, "tarotDeck", new[] { sun, moon }), "pickCount", 2), "panelKey", POBPanelKey.TarotPanel);
            var previousRng = RngUtility.BlockRandomRng;
            RngUtility.BlockRandomRng = new Rolls(0.9, 0.1);
            try
            {
                pickup.HandleInteract(core);
                Assert.Same(panel, PanelManager.CurrentPanel);
                var picking = panel.transform.Find("Picking");
                var reverse = panel.transform.Find("Reverse").GetComponent<Button>();
                Assert.Equal(2, picking.childCount);

                // The sun comes out reversed: turning it upright costs 50, refused without the gold.
                picking.GetChild(0).GetComponent<Button>().onClick.Invoke();
                reverse.onClick.Invoke();
                funds = true;
                reverse.onClick.Invoke();
                Assert.False(picking.GetChild(0).GetComponent<Button>().interactable);

                // The moon comes out upright: turning it reversed pays the next flip's price.
                picking.GetChild(1).GetComponent<Button>().onClick.Invoke();
                reverse.onClick.Invoke();
                Assert.Equal(new[] { "refused 50", "-50", "+75", "+30", "+20" }, paid);
                Assert.Null(PanelManager.CurrentPanel);
                Assert.Equal(GameState.Gameplay, scene.States[^1]);
            }
            finally
            {
                RngUtility.BlockRandomRng = previousRng;
            }
        }

        [Fact]
        public void FateBalanceCountsOnlyPaidGoldAndSealingPaysTheWinningSide()
        {
            using var scene = new Scene();
            var prefab = scene.Prefab<FateBalancePanel>(POBPanelKey.FateBalancePanel);
            foreach (var name in new[] { "addGoldLeftButton", "addGoldRightButton", "sealFateButton" })
                Set(prefab, name, Child<Button>(prefab, name));
            Set(prefab, "leftChanceText", Child<TextMeshProUGUI>(prefab, "Chance"));
            scene.Load();
            var panel = scene.Panel<FateBalancePanel>(POBPanelKey.FateBalancePanel);
            var config = ScriptableObject.CreateInstance<FateBalanceConfig>();
            Set(Set(Set(config, "goodRewardPool", Gold(60)), "badRewardPool", Gold(-10)), "goldIncrement", 40);
            Set(Set(Set(config, "goodGoodWeight", 0f), "goodBadWeight", 1f), "badBadWeight", 0f);
            var paid = new List<string>();
            var funds = false;
            var core = Wallet(paid, () => funds);
            var pickup = new GameObject("Scale").AddComponent<DALROVO.Item.FateBalancePickup>();
            Set(Set(pickup, "config", config), "panelKey", POBPanelKey.FateBalancePanel);
            var previousRng = RngUtility.BlockRandomRng;
            // A mixed draw with the good reward on the left, then the seal's roll.
            RngUtility.BlockRandomRng = new Rolls(0.5, 0.2, 0.57);
            try
            {
                pickup.HandleInteract(core);
                Button Find(string name) => panel.transform.Find(name).GetComponent<Button>();
                Find("addGoldLeftButton").onClick.Invoke();
                funds = true;
                Find("addGoldLeftButton").onClick.Invoke();
                Find("addGoldLeftButton").onClick.Invoke();
                Find("addGoldRightButton").onClick.Invoke();
                // 80 gold left and 40 right: 0.5 + 0.35 * (e^-0.4 - e^-0.8).
                Assert.Equal("58%", panel.transform.Find("Chance").GetComponent<TMP_Text>().text);

                Find("sealFateButton").onClick.Invoke();
                Assert.False(Find("sealFateButton").interactable);
                Assert.Equal(new[] { "refused 40", "-40", "-40", "-40", "+60" }, paid);
                Assert.Same(panel, PanelManager.CurrentPanel);
                EngineLoop.Run(2f);
                Assert.Null(PanelManager.CurrentPanel);
                Assert.Equal(GameState.Gameplay, scene.States[^1]);
            }
            finally
            {
                RngUtility.BlockRandomRng = previousRng;
            }
        }

        [Fact]
        public void TheRouterQueuesCardRequestsWhileOneIsOpenAndSuppressionScopesTakeThemFirst()
        {
            var seen = new List<string>();
            static CardSelectionRequest Request(string key) => CardSelectionRequest.ForProvidedCards(null, CardSelectType.Cards, null, null, false, key);
            Func<CardSelectionRequest, bool> panel = r => { seen.Add("panel " + r.EmptyTextKey); return r.EmptyTextKey != "empty"; };
            Func<CardSelectionRequest, bool> tutorial = r => { seen.Add("tutorial " + r.EmptyTextKey); return true; };
            Func<CardSelectionRequest, bool> cutscene = r => { seen.Add("cutscene " + r.EmptyTextKey); return false; };
            Func<ClassGrowthSelectionRequest, bool> growth = r => { seen.Add("growth " + r.MaxSelections); return true; };
            Assert.False(GameplaySelectionPanelRouter.TryOpenCardSelection(Request("a")));
            GameplaySelectionPanelRouter.RegisterCardSelectionHandler(panel);
            GameplaySelectionPanelRouter.RegisterClassGrowthSelectionHandler(growth);
            try
            {
                Assert.False(GameplaySelectionPanelRouter.TryOpenCardSelection(Request("empty")));
                Assert.True(GameplaySelectionPanelRouter.TryOpenCardSelection(Request("a")));
                Assert.True(GameplaySelectionPanelRouter.TryOpenCardSelection(Request("empty")));
                Assert.True(GameplaySelectionPanelRouter.TryOpenCardSelection(Request("b")));
                Assert.True(GameplaySelectionPanelRouter.TryOpenCardSelection(Request("c")));
                // Closing the open pick skips the queued request the panel declines and opens the next.
                GameplaySelectionPanelRouter.CompleteCardSelection();

                var outer = GameplaySelectionPanelRouter.SuppressCardSelectionPanels(tutorial);
                var inner = GameplaySelectionPanelRouter.SuppressCardSelectionPanels(cutscene);
                Assert.False(GameplaySelectionPanelRouter.TryOpenCardSelection(Request("d")));
                outer.Dispose();
                Assert.False(GameplaySelectionPanelRouter.TryOpenCardSelection(Request("e")));
                inner.Dispose();
                inner.Dispose();
                GameplaySelectionPanelRouter.CompleteCardSelection();
                // Only the handler that registered can unregister itself.
                GameplaySelectionPanelRouter.UnregisterCardSelectionHandler(tutorial);
                GameplaySelectionPanelRouter.CompleteCardSelection();
                Assert.True(GameplaySelectionPanelRouter.TryOpenCardSelection(Request("f")));

                Assert.True(GameplaySelectionPanelRouter.TryOpenClassGrowthSelection(new ClassGrowthSelectionRequest(null, default, 0)));
                Assert.True(GameplaySelectionPanelRouter.TryOpenClassGrowthSelection(new ClassGrowthSelectionRequest(null, default, 3)));
                GameplaySelectionPanelRouter.CompleteClassGrowthSelection();
                Assert.True(GameplaySelectionPanelRouter.TryOpenClassGrowthSelection(new ClassGrowthSelectionRequest(null, default, 3)));
                Assert.Equal(new[] { "panel empty", "panel a", "panel empty", "panel b", "cutscene d", "cutscene e", "panel c", "panel f", "growth 1", "growth 3" }, seen);
            }
            finally
            {
                GameplaySelectionPanelRouter.UnregisterCardSelectionHandler(panel);
                GameplaySelectionPanelRouter.UnregisterClassGrowthSelectionHandler(growth);
            }
        }

        [Fact]
        public void GameplaySettingsLoadFromTheGlobalSaveAtBootWithDefaultsForMissingOrUnreadableValues()
        {
            var previous = Environment.GetEnvironmentVariable("GAME_DATA_PATH");
            var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "settings-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("GAME_DATA_PATH", folder);
            // The boot's load hooks drop the save's cached paths and load the settings once.
            static void Boot()
            {
                EngineLoop.Reset();
                Start.Program.Boot();
            }
            try
            {
                Boot();
                Assert.True(SettingPanel.ShowFPS && SettingPanel.EnableDamageText && !SettingPanel.AttackFacesMouse);
                Assert.Equal((1f, TapDashDirection.Backward, CombatImpactLevel.Standard), (SettingPanel.CameraShakeStr, SettingPanel.TapDashDir, SettingPanel.ImpactLevel));

                SettingPanel.SetCombatImpact(CombatImpactLevel.Ultra);
                ES3Compat.SaveGlobal(SettingPanel.ShowFPSKey, "Off");
                ES3Compat.SaveGlobal("AttackFacesMouse", "On");
                ES3Compat.SaveGlobal("TapDashDirection", "Forward");
                Boot();
                Assert.True(!SettingPanel.ShowFPS && SettingPanel.AttackFacesMouse);
                Assert.Equal((TapDashDirection.Forward, CombatImpactLevel.Ultra), (SettingPanel.TapDashDir, SettingPanel.ImpactLevel));

                ES3Compat.SaveGlobal("TapDashDirection", "Sideways");
                ES3Compat.SaveGlobal("CombatImpact", "42");
                SettingPanel.ReloadGameplaySettingsFromSave();
                Assert.Equal((TapDashDirection.Backward, CombatImpactLevel.Standard), (SettingPanel.TapDashDir, SettingPanel.ImpactLevel));
            }
            finally
            {
                Environment.SetEnvironmentVariable("GAME_DATA_PATH", previous);
                Boot();
                System.IO.Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void TheAchievementPanelSortsRowsHidesLockedSecretsAndCountsUnlockedUnderItsFilter()
        {
            using var scene = new Scene();
            var prefab = scene.Prefab<POBAchievementPanel>(POBPanelKey.AchievementPanel);
            var row = new GameObject("Row").AddComponent<POBAchievementPanelEntry>();
            Set(row, "titleText", Child<TextMeshProUGUI>(row, "Title"));
            Set(prefab, "entryPrefab", row);
            Set(prefab, "entryContainer", Child<RectTransform>(prefab, "Rows"));
            Set(prefab, "summaryText", Child<TextMeshProUGUI>(prefab, "Summary"));
            Set(prefab, "categoryDropdown", Child<TMP_Dropdown>(prefab, "Category"));
            scene.Load();
            var achievements = new GameObject("Achievements").AddComponent<TelnoLio.Achievement.AchievementManager>();
            var list = (List<TelnoLio.Achievement.AchievementSO>)typeof(TelnoLio.Achievement.AchievementManager).GetField("achievements", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(achievements);
            foreach (var json in new[] { "\"boss\",\"displayName\":\"Boss\",\"sortOrder\":2", "\"secret\",\"displayName\":\"Secret\",\"sortOrder\":1,\"isHidden\":true,\"category\":2", "\"alpha\",\"displayName\":\"Alpha\",\"sortOrder\":2,\"category\":2" })
            {
                var achievement = ScriptableObject.CreateInstance<TelnoLio.Achievement.AchievementSO>();
                JsonUtility.FromJsonOverwrite("{\"achievementId\":" + json + ",\"conditions\":[{\"EventName\":\"POB.Achieve\"}]}", achievement);
                list.Add(achievement);
            }
            achievements.TriggerEvent("POB.Achieve", "boss");
            Start.Program.Execute("pob-open-panel AchievementPanel");
            var panel = scene.Panel<POBAchievementPanel>(POBPanelKey.AchievementPanel);
            var rows = panel.transform.Find("Rows");
            string Shown()
            {
                var titles = new List<string>();
                foreach (Transform child in rows)
                    if (child.gameObject.activeSelf) titles.Add(child.Find("Title").GetComponent<TMP_Text>().text);
                return string.Join(",", titles) + " " + panel.transform.Find("Summary").GetComponent<TMP_Text>().text;
            }
            Assert.Equal("???,Alpha,Boss 1/3", Shown());

            // Option 3 of the dropdown is the third category, Challenge.
            var category = panel.transform.Find("Category").GetComponent<TMP_Dropdown>();
            category.onValueChanged.Invoke(3);
            Assert.Equal("???,Alpha 0/2", Shown());
            achievements.TriggerEvent("POB.Achieve", "secret");
            panel.Refresh();
            Assert.Equal("Secret,Alpha 1/2", Shown());
            category.onValueChanged.Invoke(0);
            Assert.Equal("Secret,Alpha,Boss 2/3", Shown());
        }
    }
}