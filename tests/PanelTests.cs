using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DALROVO;
using DALROVO.CoreSystem;
using DALROVO.Item;
using DALROVO.Talent;
using TelnoLio.Achievement;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.UI;
using Xunit;
using static Tests.EntityTests;
using static Tests.PlayerTests;
using Resources = System.Collections.Generic.Dictionary<ResourceType, int>;
using Router = DALROVO.GameplaySelectionPanelRouter;

namespace Tests
{
    public class PanelTests
    {
        private static T Find<T>(Component root, string path) => root.transform.Find(path).GetComponent<T>();

        // What the game's first scene holds around the panels: the event system, the camera rig, the
        // HUD and the panel manager with the parents and navigation bar its prefab wires to it. Panel
        // prefabs come from UIPanelConfig entries through Addressables, as the deferred load expects.
        private sealed class Scene : IDisposable
        {
            public readonly PanelManager Manager;
            /// <summary>
            /// Every GameState change, in order, while the scene lives; the handler is removed in
            /// Dispose.
            /// </summary>
            public readonly List<GameState> States = new List<GameState>();
            private readonly List<PanelPrefabEntry> entries = new List<PanelPrefabEntry>();

            public Scene()
            {
                EngineLoop.Reset();
                ScriptableObject.CreateInstance<ButtonUIConfig>().InitializeCurrent();
                new GameObject("EventSystem").AddComponent<EventSystem>();
                CameraRig();
                Manager = PanelManagerWithHud();
                GameStateEvent.OnSetChangeGameState += Record;
            }

            private void Record(object sender, GameState state) => States.Add(state);

            /// <summary>
            /// The prefab is inactive so the panel does not wake as a template; it is catalogued
            /// under a new GUID and its entry points at that GUID.
            /// </summary>
            public T Prefab<T>(POBPanelKey key, UIPanelParentType parent = UIPanelParentType.Screen) where T : BasePanel
            {
                var prefab = new GameObject(key.ToString());
                prefab.SetActive(false);
                // A fresh GUID per prefab keeps entries from clashing; Dispose removes them from
                // the catalog.
                var guid = Guid.NewGuid().ToString("N");
                AddressableCatalog.Add(guid, prefab, guid);
                entries.Add(Set(new PanelPrefabEntry(), ("PanelKey", key), ("ParentType", parent), ("PrefabReference", new AssetReferenceT<GameObject>(guid))));
                return Set(prefab.AddComponent<T>(), ("PanelKey", key));
            }

            public void Load()
            {
                // The config becomes current only here, after every Prefab call, so it holds all
                // their entries.
                Set(ScriptableObject.CreateInstance<UIPanelConfig>(), ("panelEntries", entries)).InitializeCurrent();
                var task = Manager.LoadDeferredPanelsAsync();
                // The load completes over engine ticks, so the loop is pumped up to ten times
                // before the result is taken.
                for (var i = 0; i < 10 && !task.GetAwaiter().IsCompleted; i++) EngineLoop.Tick();
                task.GetAwaiter().GetResult();
            }

            /// <summary>
            /// Null when the key has not been registered.
            /// </summary>
            public T Panel<T>(POBPanelKey key) where T : BasePanel => Manager.TryGetRegisteredPanel(key, out var panel) ? (T)panel : null;

            public void Dispose()
            {
                GameStateEvent.OnSetChangeGameState -= Record;
                Manager.CloseAllPanel();
                ((IDictionary)typeof(PanelManager).GetField("registerPanels", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null)).Clear();
                entries.ForEach(entry => AddressableCatalog.Remove(entry.PrefabReference.AssetGUID));
                typeof(ConfigInitSingleton<UIPanelConfig>).GetProperty("Current").SetValue(null, null);
                typeof(ConfigInitSingleton<ButtonUIConfig>).GetProperty("Current").SetValue(null, null);
                // Opening a pausing panel sets the time scale to 0, so it is put back for later
                // tests.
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
            Set(scene.Prefab<BasePanel>(POBPanelKey.ConfirmPanel), ("KeepTimeRunning", true), ("CanPlayerClose", false));
            scene.Load();
            var manager = scene.Manager;
            var pause = scene.Panel<BasePanel>(POBPanelKey.PausePanel);
            var score = scene.Panel<BasePanel>(POBPanelKey.ScorePanel);
            // Registered panels stay hidden until opened.
            Assert.False(pause.gameObject.activeInHierarchy);
            // The Overlay parent type puts the panel under the manager's Overlay parent.
            Assert.Equal("Overlay", score.transform.parent.name);

            Start.Program.Execute("pob-open-panel PausePanel");
            Assert.Same(pause, PanelManager.CurrentPanel);
            Assert.Equal(0f, Time.timeScale);

            // A panel that keeps time running and may not be closed by the player goes on top.
            Assert.True(manager.OpenRegisteredPanel(POBPanelKey.ConfirmPanel));
            // The panel underneath stops taking input while covered.
            Assert.False(pause.GetComponent<CanvasGroup>().interactable);
            Assert.Equal(1f, Time.timeScale);
            // Reopening pause, already on the stack, does not lift it above Confirm; the player
            // cannot close Confirm, and pause cannot be closed while under it.
            manager.OpenPanel(pause);
            manager.PlayerClosePanel();
            Assert.False(manager.ClosePanel(POBPanelKey.PausePanel));
            Assert.Same(scene.Panel<BasePanel>(POBPanelKey.ConfirmPanel), PanelManager.CurrentPanel);

            // The command closes the top panel, then opens the score panel by default.
            Start.Program.Execute("pob-open-panel");
            // Confirm is gone, score is on top and pause is next below it.
            Assert.Same(pause, manager.GetTopPanelExclude(score));
            Assert.True(manager.ClosePanel(POBPanelKey.ScorePanel));
            Assert.True(pause.GetComponent<CanvasGroup>().interactable);
            Assert.Equal(0f, Time.timeScale);
            manager.PlayerClosePanel();
            Assert.Null(PanelManager.CurrentPanel);
            // The closed panel deactivates only once its close has run over time.
            EngineLoop.Run(1f);
            Assert.False(pause.gameObject.activeInHierarchy);
            // Every open and close reports UI while a panel remains; Gameplay comes only once,
            // when the stack empties.
            Assert.Equal(new[] { GameState.UI, GameState.UI, GameState.UI, GameState.UI, GameState.UI, GameState.Gameplay }, scene.States);
        }

        [Fact]
        public void APanelThatShowsTheResourcesShowsTheirLayoutTheFirstTimeItOpens()
        {
            using var scene = new Scene();
            Set(scene.Prefab<BasePanel>(POBPanelKey.PausePanel), ("ShowPlayerResourceLayout", true));
            scene.Load();
            // The layout has not woken yet: the first show activates it.
            var resources = new GameObject("Resources");
            resources.SetActive(false);
            // The layout is handed to the manager after Load, still inactive.
            Set(scene.Manager, ("panelResourceLayout", resources.AddComponent<PlayerResourceLayout>()));
            Assert.True(scene.Manager.OpenRegisteredPanel(POBPanelKey.PausePanel));
            // Half a second lets the layout's fade reach full alpha.
            EngineLoop.Run(0.5f);
            Assert.True(resources.activeSelf);
            Assert.Equal(1f, resources.GetComponent<CanvasGroup>().alpha);
        }

        [Fact]
        public void AKeyOnTheLoadingScreenOpensTheStartPanelOnceItCan() => DialogueTests.InFreshDataFolder(() =>
        {
            using var scene = new Scene();
            var start = scene.Prefab<StartPanel>(POBPanelKey.StartPanel);
            Set(start, ("mask", Child<Image>(start, "Mask")), ("mainContent", Child<CanvasGroup>(start, "Content")));
            Set(CameraManager.Instance, ("MainCamera", new GameObject("Camera").AddComponent<Camera>()));
            // A keyboard the input system already has is reused rather than adding a second.
            var keyboard = Keyboard.current ?? InputSystem.AddDevice<Keyboard>();
            var screen = new GameObject("Loading");
            // Inactive until its fields are wired, so LoadingManager starts with them set.
            screen.SetActive(false);
            Set(screen.AddComponent<LoadingManager>(), ("blackBG", Child<CanvasGroup>(screen.transform, "Black")), ("loadingCanvasGroup", Child<CanvasGroup>(screen.transform, "Loading")),
                ("loadingText", Child<TextMeshProUGUI>(screen.transform, "Text")), ("loadingDots", Child<TextMeshProUGUI>(screen.transform, "Dots")),
                ("anyInputPanelGroup", Child<CanvasGroup>(screen.transform, "Prompt")), ("anyInputText", Child<TextMeshProUGUI>(screen.transform, "PressAnyKey")));
            screen.SetActive(true);
            // The menu's load ends (here without its content) before the start panel is registered: the prompt waits.
            EngineLoop.Run(3f);
            Assert.Null(PanelManager.CurrentPanel);
            // The start panel is registered only after the prompt is already waiting.
            scene.Load();
            // A press and release of space; the start panel opens at once, without more ticks.
            InputState.Change(keyboard[Key.Space], 1f);
            InputState.Change(keyboard[Key.Space], 0f);
            Assert.Same(scene.Panel<StartPanel>(POBPanelKey.StartPanel), PanelManager.CurrentPanel);
        });

        [Fact]
        public void TheTalentAndInventoryPanelsFindTheirPartsWhileHiddenAndOpenWithTheirContents() => DialogueTests.InFreshDataFolder(() =>
        {
            using var scene = new Scene();
            var talents = scene.Prefab<TalentPanel>(POBPanelKey.TalentUI);
            var node = new GameObject("Node", typeof(RectTransform), typeof(Button));
            var element = Set(node.AddComponent<TalentUIElement>(), ("button", node.GetComponent<Button>()), ("iconImage", Child<Image>(node.transform, "Icon")),
                ("iconBG", Child<Image>(node.transform, "Back")), ("stacks", Child<TextMeshProUGUI>(node.transform, "Stacks")));
            var tree = Child<TalentUIGenerator>(talents, "Tree");
            Set(tree, ("talentPrefab", element), ("talentContainer", Child<RectTransform>(tree, "Container")));
            Set(talents, ("resetButton", Child<Button>(talents, "Reset")));
            var inventory = scene.Prefab<InventoryUIPanel>(POBPanelKey.InventoryPanel);
            // Each inventory button needs a child Label text; the panel's field takes the button's
            // GameObject.
            GameObject Labelled(string name) { Child<TextMeshProUGUI>(Child<Button>(inventory, name), "Label"); return inventory.transform.Find(name).gameObject; }
            Set(inventory, ("classButton", Labelled("Class")), ("statsButton", Labelled("Stats")), ("keepsakeButton", Labelled("Keepsake")),
                ("cardsLayout", Child<RectTransform>(inventory, "Cards")), ("buffsLayout", Child<Transform>(inventory, "Buffs")));
            scene.Load();
            var classes = ScriptableObject.CreateInstance<PixelCrushers.TextTable>();
            classes.SetFieldTextForLanguage("Class2", "Default", "Knight");
            Set(ScriptableObject.CreateInstance<TextConfig>(), ("ClassTable", classes)).InitializeCurrent();
            ScriptableObject.CreateInstance<CoreCompConfig>().InitializeCurrent();
            ScriptableObject.CreateInstance<TalentConfig>().InitializeCurrent();
            // talentById is static and shared, so its contents are saved, replaced by one root
            // talent, and restored in finally.
            var byId = (Dictionary<string, TalentDataSO>)typeof(POBAssets).GetField("talentById", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var saved = new Dictionary<string, TalentDataSO>(byId);
            byId.Clear();
            // No cost, no prerequisites and always visible, so the tree shows it as its only node.
            byId["T_ROOT"] = Set(ScriptableObject.CreateInstance<TalentDataSO>(), ("ID", "T_ROOT"), ("MaxStacks", 1), ("ResourcesCost", new Resources()),
                ("PrerequisiteTalents", new TalentDataSO[0]), ("VisibilityRequirement", QuestUnlockRequirement.AlwaysUnlocked));
            Hero((StatType.Health, 100));
            try
            {
                Assert.True(scene.Manager.OpenRegisteredPanel(POBPanelKey.TalentUI));
                Assert.Equal(new[] { "T_ROOT" }, scene.Panel<TalentPanel>(POBPanelKey.TalentUI).GetComponentInChildren<TalentUIGenerator>().TalentUIElements.Keys.Select(talent => talent.ID));
                scene.Manager.PlayerClosePanel();
                // A match history row opens the inventory on its record.
                var record = new MatchHistoryRecord { PlayerClassType = "Class2", PlayerClassTier = 2 };
                Assert.True(scene.Manager.OpenRegisteredPanel<InventoryUIPanel>(POBPanelKey.InventoryPanel, panel => panel.SetProvider(new HistoryInventoryProvider(record))));
                // Class2 is looked up in the class table, so the label starts with Knight.
                Assert.StartsWith("Knight[", Find<TMP_Text>(scene.Panel<InventoryUIPanel>(POBPanelKey.InventoryPanel), "Class/Label").text);
            }
            finally
            {
                byId.Clear();
                foreach (var (id, talent) in saved) byId[id] = talent;
                foreach (var config in new[] { typeof(TextConfig), typeof(CoreCompConfig), typeof(TalentConfig) })
                    typeof(ConfigInitSingleton<>).MakeGenericType(config).GetProperty("Current").SetValue(null, null);
            }
        });

        // Scripted rolls in place of the run's block RNG: Next keeps the deck in order, NextDouble
        // gives the queued values.
        private sealed class Rolls : System.Random
        {
            private readonly Queue<double> values;
            public Rolls(params double[] values) => this.values = new Queue<double>(values);
            /// <summary>
            /// Always the top of the range, e.g. Next(0, 5) gives 4.
            /// </summary>
            public override int Next(int minValue, int maxValue) => maxValue - 1;
            /// <summary>
            /// Dequeue throws once the queued rolls run out, so an unexpected extra roll fails the
            /// test.
            /// </summary>
            public override double NextDouble() => values.Dequeue();
        }

        private static DivinationReward[] Gold(int amount) =>
            new[] { (DivinationReward)Set<object>(new DivinationReward(), ("Type", DivinationRewardType.Gold), ("IntValue", amount)) };

        // Runs a divination panel opened by its pickup: the core only keys the resource events, which
        // stand for the player's wallet (asleep, it needs no body); the block RNG gives the rolls.
        private static void Divine(DALROVO.Item.PanelPickup pickup, Action<Func<bool, List<string>>> play, params double[] rolls)
        {
            // The player stays inactive, so its core takes events without a body.
            var player = new GameObject("Player");
            player.SetActive(false);
            var core = Child<Core>(player.transform, "Core");
            var paid = new List<string>();
            // Funds start off, so a charge is refused until play passes true.
            var funds = false;
            SubjectEvent<IncreaseResourceEvent, Core, Resources>.Register(core, r => paid.Add("+" + r[ResourceType.Coin]));
            // A decrease succeeds only while funds is true; every attempt is logged with its
            // amount.
            SubjectFuncEvent<DecreaseResourceEvent, Core, Resources, bool>.Register(core, r => { paid.Add((funds ? "-" : "refused ") + r[ResourceType.Coin]); return funds; });
            var previous = RngUtility.BlockRandomRng;
            RngUtility.BlockRandomRng = new Rolls(rolls);
            try
            {
                pickup.HandleInteract(core);
                // play gets a function that sets funds and returns the log so far.
                play(canPay => { funds = canPay; return paid; });
            }
            finally
            {
                // The block RNG is shared, so it is restored even when play throws.
                RngUtility.BlockRandomRng = previous;
            }
        }

        [Fact]
        public void TarotFlipsCostMoreEachTimeAndRewardsArePaidWhenTheLastCardIsDecided()
        {
            using var scene = new Scene();
            var prefab = scene.Prefab<TarotPanel>(POBPanelKey.TarotPanel);
            Set(prefab, ("cardPickingArea", Child<Transform>(prefab, "Picking")), ("cardBackPrefab", new GameObject("Back", typeof(Button))),
                ("revealArea", Child<Transform>(prefab, "Reveal")), ("reverseButton", Child<Button>(prefab, "Reverse")));
            scene.Load();
            var panel = scene.Panel<TarotPanel>(POBPanelKey.TarotPanel);
            // Sun pays 30 upright and -30 reversed; moon pays 5 upright and 20 reversed.
            var sun = Set(ScriptableObject.CreateInstance<TarotCardSO>(), ("UprightRewards", Gold(30)), ("ReversedRewards", Gold(-30)));
            var moon = Set(ScriptableObject.CreateInstance<TarotCardSO>(), ("UprightRewards", Gold(5)), ("ReversedRewards", Gold(20)));
            var pickup = Set(new GameObject("Tarot").AddComponent<DALROVO.Item.TarotPickup>(), ("tarotDeck", new[] { sun, moon }), ("pickCount", 2), ("panelKey", POBPanelKey.TarotPanel));
            Divine(pickup, wallet =>
            {
                Assert.Same(panel, PanelManager.CurrentPanel);
                var picking = panel.transform.Find("Picking");
                // The sun comes out reversed: turning it upright costs 50, refused without the gold.
                picking.GetChild(0).GetComponent<Button>().onClick.Invoke();
                Find<Button>(panel, "Reverse").onClick.Invoke();
                wallet(true);
                Find<Button>(panel, "Reverse").onClick.Invoke();
                // A flipped card cannot be picked again.
                Assert.False(picking.GetChild(0).GetComponent<Button>().interactable);
                // The moon comes out upright: turning it reversed pays the next flip's price.
                picking.GetChild(1).GetComponent<Button>().onClick.Invoke();
                Find<Button>(panel, "Reverse").onClick.Invoke();
                // The first flip costs 50, refused then paid; the moon's flip pays out the next
                // price, 75, instead of charging it. Card rewards come last, once both are
                // decided: sun upright 30, moon reversed 20.
                Assert.Equal(new[] { "refused 50", "-50", "+75", "+30", "+20" }, wallet(true));
            }, 0.9, 0.1);
            // The panel closes itself after the last card and the state returns to Gameplay.
            Assert.Null(PanelManager.CurrentPanel);
            Assert.Equal(GameState.Gameplay, scene.States[^1]);
        }

        [Fact]
        public void FateBalanceCountsOnlyPaidGoldAndSealingPaysTheWinningSide()
        {
            using var scene = new Scene();
            var prefab = scene.Prefab<FateBalancePanel>(POBPanelKey.FateBalancePanel);
            Set(prefab, ("addGoldLeftButton", Child<Button>(prefab, "Left")), ("addGoldRightButton", Child<Button>(prefab, "Right")),
                ("sealFateButton", Child<Button>(prefab, "Seal")), ("leftChanceText", Child<TextMeshProUGUI>(prefab, "Chance")));
            scene.Load();
            var panel = scene.Panel<FateBalancePanel>(POBPanelKey.FateBalancePanel);
            var config = Set(ScriptableObject.CreateInstance<FateBalanceConfig>(), ("goodRewardPool", Gold(60)), ("badRewardPool", Gold(-10)),
                ("goldIncrement", 40), ("goodGoodWeight", 0f), ("goodBadWeight", 1f), ("badBadWeight", 0f));
            var pickup = Set(new GameObject("Scale").AddComponent<DALROVO.Item.FateBalancePickup>(), ("config", config), ("panelKey", POBPanelKey.FateBalancePanel));
            // A mixed draw with the good reward on the left, then the seal's roll.
            Divine(pickup, wallet =>
            {
                // This first add is refused and counts nothing, so left ends with 80 and right
                // with 40.
                Find<Button>(panel, "Left").onClick.Invoke();
                wallet(true);
                Find<Button>(panel, "Left").onClick.Invoke();
                Find<Button>(panel, "Left").onClick.Invoke();
                Find<Button>(panel, "Right").onClick.Invoke();
                // 80 gold left and 40 right: 0.5 + 0.35 * (e^-0.4 - e^-0.8).
                Assert.Equal("58%", Find<TMP_Text>(panel, "Chance").text);
                Find<Button>(panel, "Seal").onClick.Invoke();
                Assert.False(Find<Button>(panel, "Seal").interactable);
                Assert.Equal(new[] { "refused 40", "-40", "-40", "-40", "+60" }, wallet(true));
            }, 0.5, 0.2, 0.57);
            // After sealing the panel stays open until it closes itself within two seconds.
            Assert.Same(panel, PanelManager.CurrentPanel);
            EngineLoop.Run(2f);
            Assert.Null(PanelManager.CurrentPanel);
            Assert.Equal(GameState.Gameplay, scene.States[^1]);
        }

        [Fact]
        public void TheRouterQueuesCardRequestsWhileOneIsOpenAndSuppressionScopesTakeThemFirst()
        {
            var seen = new List<string>();
            static CardSelectionRequest Request(string key) => CardSelectionRequest.ForProvidedCards(null, CardSelectType.Cards, null, null, false, key);
            // The panel declines only the "empty" request.
            Func<CardSelectionRequest, bool> panel = r => { seen.Add("panel " + r.EmptyTextKey); return r.EmptyTextKey != "empty"; };
            Func<CardSelectionRequest, bool> tutorial = r => { seen.Add("tutorial " + r.EmptyTextKey); return true; };
            Func<CardSelectionRequest, bool> cutscene = r => { seen.Add("cutscene " + r.EmptyTextKey); return false; };
            Func<ClassGrowthSelectionRequest, bool> growth = r => { seen.Add("growth " + r.MaxSelections); return true; };
            // With no handler registered nothing opens.
            Assert.False(Router.TryOpenCardSelection(Request("a")));
            Router.RegisterCardSelectionHandler(panel);
            Router.RegisterClassGrowthSelectionHandler(growth);
            try
            {
                // A declined request with nothing open returns false and is not kept.
                Assert.False(Router.TryOpenCardSelection(Request("empty")));
                // "a" opens; the rest queue behind it and still return true.
                foreach (var key in new[] { "a", "empty", "b", "c" })
                    Assert.True(Router.TryOpenCardSelection(Request(key)));
                // Closing the open pick skips the queued request the panel declines and opens the next.
                Router.CompleteCardSelection();

                // Scopes nest: the innermost, here the cutscene, takes each request, and its false
                // comes back from TryOpen without queuing.
                var outer = Router.SuppressCardSelectionPanels(tutorial);
                var inner = Router.SuppressCardSelectionPanels(cutscene);
                Assert.False(Router.TryOpenCardSelection(Request("d")));
                // Disposing the outer scope first leaves the inner one in charge, so "e" still
                // goes to the cutscene.
                outer.Dispose();
                Assert.False(Router.TryOpenCardSelection(Request("e")));
                inner.Dispose();
                // A second Dispose of the same scope has no further effect.
                inner.Dispose();
                // With no scope left, completing opens the queued "c".
                Router.CompleteCardSelection();
                // Only the handler that registered can unregister itself.
                Router.UnregisterCardSelectionHandler(tutorial);
                // The queue is now empty, so "f" opens directly.
                Router.CompleteCardSelection();
                Assert.True(Router.TryOpenCardSelection(Request("f")));

                // A request for 0 selections reaches the handler as 1.
                Assert.True(Router.TryOpenClassGrowthSelection(new ClassGrowthSelectionRequest(null, default, 0)));
                Assert.True(Router.TryOpenClassGrowthSelection(new ClassGrowthSelectionRequest(null, default, 3)));
                Router.CompleteClassGrowthSelection();
                // The third growth request queues behind the open one and never reaches the
                // handler here.
                Assert.True(Router.TryOpenClassGrowthSelection(new ClassGrowthSelectionRequest(null, default, 3)));
                Assert.Equal(new[] { "panel empty", "panel a", "panel empty", "panel b", "cutscene d", "cutscene e", "panel c", "panel f", "growth 1", "growth 3" }, seen);
            }
            finally
            {
                Router.UnregisterCardSelectionHandler(panel);
                Router.UnregisterClassGrowthSelectionHandler(growth);
            }
        }

        [Fact]
        public void GameplaySettingsLoadFromTheGlobalSaveAtBootWithDefaultsForMissingOrUnreadableValues()
        {
            var previous = Environment.GetEnvironmentVariable("GAME_DATA_PATH");
            // A fresh temp folder under GAME_DATA_PATH, so the global save starts empty.
            var folder = System.IO.Path.Combine(System.IO.Path.GetTempPath(), "settings-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("GAME_DATA_PATH", folder);
            // The boot's load hooks drop the save's cached paths and load the settings once.
            static void Boot()
            {
                EngineLoop.Reset();
                Start.Program.Boot();
            }
            static object Loaded() => (SettingPanel.ShowFPS, SettingPanel.AttackFacesMouse, SettingPanel.CameraShakeStr, SettingPanel.TapDashDir, SettingPanel.ImpactLevel);
            try
            {
                Boot();
                Assert.Equal((true, false, 1f, TapDashDirection.Backward, CombatImpactLevel.Standard), Loaded());
                // Set through the panel, the impact level is saved and survives the next boot.
                SettingPanel.SetCombatImpact(CombatImpactLevel.Ultra);
                ES3Compat.SaveGlobal(SettingPanel.ShowFPSKey, "Off");
                ES3Compat.SaveGlobal("AttackFacesMouse", "On");
                ES3Compat.SaveGlobal("TapDashDirection", "Forward");
                Boot();
                Assert.Equal((false, true, 1f, TapDashDirection.Forward, CombatImpactLevel.Ultra), Loaded());
                // Unparsable text and an unknown number fall back to the defaults, not to the
                // values saved before.
                ES3Compat.SaveGlobal("TapDashDirection", "Sideways");
                ES3Compat.SaveGlobal("CombatImpact", "42");
                SettingPanel.ReloadGameplaySettingsFromSave();
                Assert.Equal((false, true, 1f, TapDashDirection.Backward, CombatImpactLevel.Standard), Loaded());
            }
            finally
            {
                Environment.SetEnvironmentVariable("GAME_DATA_PATH", previous);
                // Booting again after restoring the variable reloads the settings from the usual
                // data path before the folder is deleted.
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
            Set(row, ("titleText", Child<TextMeshProUGUI>(row, "Title")));
            Set(prefab, ("entryPrefab", row), ("entryContainer", Child<RectTransform>(prefab, "Rows")),
                ("summaryText", Child<TextMeshProUGUI>(prefab, "Summary")), ("categoryDropdown", Child<TMP_Dropdown>(prefab, "Category")));
            scene.Load();
            var achievements = new GameObject("Achievements").AddComponent<AchievementManager>();
            var list = (List<AchievementSO>)typeof(AchievementManager).GetField("achievements", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(achievements);
            // Boss and Alpha share sortOrder 2; secret is hidden and, like Alpha, in category 2.
            foreach (var fields in new[] { "'boss','displayName':'Boss','sortOrder':2", "'secret','displayName':'Secret','sortOrder':1,'isHidden':true,'category':2", "'alpha','displayName':'Alpha','sortOrder':2,'category':2" })
            {
                list.Add(ScriptableObject.CreateInstance<AchievementSO>());
                // Single quotes are swapped for double ones before parsing, since JsonUtility
                // reads standard JSON; each achievement has one condition on POB.Achieve.
                JsonUtility.FromJsonOverwrite(("{'achievementId':" + fields + ",'conditions':[{'EventName':'POB.Achieve'}]}").Replace('\'', '"'), list[^1]);
            }
            // Only boss unlocks, as the 1/3 summary shows.
            achievements.TriggerEvent("POB.Achieve", "boss");
            Start.Program.Execute("pob-open-panel AchievementPanel");
            var panel = scene.Panel<POBAchievementPanel>(POBPanelKey.AchievementPanel);
            string Shown()
            {
                var titles = new List<string>();
                foreach (Transform child in panel.transform.Find("Rows"))
                    if (child.gameObject.activeSelf) titles.Add(Find<TMP_Text>(child, "Title").text);
                return string.Join(",", titles) + " " + Find<TMP_Text>(panel, "Summary").text;
            }
            // A locked hidden achievement shows as ???; secret sorts first on order 1, and Alpha
            // precedes Boss at the tie although boss was added first.
            Assert.Equal("???,Alpha,Boss 1/3", Shown());

            // Option 3 of the dropdown is the third category, Challenge.
            Find<TMP_Dropdown>(panel, "Category").onValueChanged.Invoke(3);
            // Under the filter only category 2 counts: secret and Alpha, neither unlocked.
            Assert.Equal("???,Alpha 0/2", Shown());
            achievements.TriggerEvent("POB.Achieve", "secret");
            panel.Refresh();
            // Once unlocked, the secret shows its name.
            Assert.Equal("Secret,Alpha 1/2", Shown());
            Find<TMP_Dropdown>(panel, "Category").onValueChanged.Invoke(0);
            // Option 0 lists every category again, with both unlocks counted.
            Assert.Equal("Secret,Alpha,Boss 2/3", Shown());
        }
    }
}
