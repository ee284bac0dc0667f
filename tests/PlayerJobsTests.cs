/*
 * Tests player-facing systems on a scene and hero built by the EntityTests and PlayerTests
 * helpers. They cover upgrading and swapping relics through the relic selector, keeping a saved
 * relic ID that no asset matches, deciding when an NPC line counts as news, the talent tree's
 * shown and preview sets, and the training overlay's relic list. Stands installs the pickup,
 * prefab and effects configs that several tests need. Tests that write save data run inside
 * DialogueTests.InFreshDataFolder. Each test puts back, in finally, the config singletons and
 * static fields it replaced, because later tests share them.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DALROVO;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using DALROVO.CoreSystem.StatsSystem;
using DALROVO.Item;
using DALROVO.Talent;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Tests.EntityTests;
using static Tests.PlayerTests;

namespace Tests
{
    // The jobs that need the player: the relic selector, an NPC's dialogue pool, the talent tree's reveal rules, the training overlay.
    public class PlayerJobsTests
    {
        // What a pickup builds from, as the pickup config's prefabs are laid out (price, prompt, an NPC's bark and icon), and the effects a refused purchase plays.
        internal static void Stands()
        {
            // The price display is a canvas with a Text child.
            var price = new GameObject("Price").AddComponent<Canvas>();
            Child<TextMeshProUGUI>(price, "Text");
            // The prompt is a canvas group holding a Hold image, with Icon and Bar inside, and a
            // Layout holding the Des text. These names are the paths the pickup code is given.
            var prompt = new GameObject("Prompt").AddComponent<CanvasGroup>();
            var hold = Child<Image>(prompt, "Hold");
            Child<Transform>(hold, "Icon");
            Child<Image>(hold, "Bar");
            Child<TextMeshProUGUI>(Child<Transform>(prompt, "Layout"), "Des");
            Set(ScriptableObject.CreateInstance<PickupConfig>(), ("PriceCanvas", price), ("ProgressUI", prompt),
                ("BarkUI", new GameObject("Bark").AddComponent<PixelCrushers.DialogueSystem.StandardBarkUI>()), ("NewConversationIcon", new GameObject("New"))).InitializeCurrent();
            ScriptableObject.CreateInstance<POBPrefabConfig>().InitializeCurrent();
            ScriptableObject.CreateInstance<EffectsConfig>().InitializeCurrent();
            var effects = new GameObject("Effects");
            // The feedback player is added to the same object as the manager and assigned as its
            // purchase-denied feedback.
            Set(effects.AddComponent<EffectManager>(), ("purchaseDeniedFB", effects.AddComponent<MoreMountains.Feedbacks.MMF_Player>()));
        }

        [Fact]
        public void TheRelicSelectorUpgradesAPaidRelicSkipsOneWithoutAnUpgradeAndSwapsOneOutForANewRelicWhenFull()
        {
            Scene();
            // The local Relic helper links upgrades in both directions: the new relic's
            // UpgradeFrom and the source's UpgradeTo.
            RelicDataSO Relic(string id, RelicDataSO from = null)
            {
                var relic = Set(ScriptableObject.CreateInstance<RelicDataSO>(), ("ID", id), ("Rarity", ItemRarity.II), ("UpgradeFrom", from));
                if (from) Set(from, ("UpgradeTo", relic));
                return relic;
            }
            var (fang, plain) = (Relic("R_FANG"), Relic("R_PLAIN"));
            var fang2 = Relic("R_FANG_2", fang);
            // A cap of two relics means that holding fang and plain fills the inventory for the
            // swap later in the test.
            var config = Set(ScriptableObject.CreateInstance<RelicConfig>(), ("maxRelicCount", 2));
            // Every relic here is rarity II, so every upgrade costs 30 coins.
            config.UpgradePriceByRarity[ItemRarity.II] = new Dictionary<ResourceType, int> { [ResourceType.Coin] = 30 };
            config.InitializeCurrent();
            // The panel prefab gets a button card template, a Relics layout that holds the cards,
            // and an inactive drop template for swapped-out relics.
            var panel = Panel<RelicSelectorPanel>(POBPanelKey.RelicSelectorPanel, prefab =>
            {
                var card = new GameObject("Card", typeof(RectTransform), typeof(Button));
                var drop = new GameObject("Drop");
                drop.SetActive(false);
                Set(prefab, ("relicTemplate", card.AddComponent<InventoryRelicElement>()), ("relicLayout", Child<RectTransform>(prefab, "Relics")), ("relicDropTemplate", drop.AddComponent<RelicPickup>()));
            });
            Stands();
            var player = Hero((StatType.Health, 100), (StatType.PurchaseVectorPercent, 1), (StatType.ResourceVectorPercent, 1));
            var (relics, held) = (player.Inventory.RelicInventory, player.Inventory.ResourceInventory.CurrentResources);
            try
            {
                relics.TryAddRelic(fang);
                relics.TryAddRelic(plain);
                // Interacting with the upgrade pickup is what opens the selector panel.
                new GameObject("Upgrade").AddComponent<RelicUpgradePickup>().HandleInteract(player.Core);
                Assert.Same(panel, PanelManager.CurrentPanel);
                var cards = panel.transform.Find("Relics");
                string Owned() => string.Join(" ", relics.Relics.Select(relic => relic.ID));
                // Choose clicks a card by index. Cards follow the inventory's order, so card 0 is
                // the fang at first.
                void Choose(int card) => cards.GetChild(card).GetComponent<Button>().onClick.Invoke();
                held[ResourceType.Coin] = 20;
                Choose(0);   // 20 coins can't pay 30: the fang stays as it was
                Assert.Equal((20, "R_FANG R_PLAIN"), (held[ResourceType.Coin], Owned()));
                held[ResourceType.Coin] = 45;
                Choose(1);   // the plain relic has nothing to become: nothing is paid
                Assert.Equal(45, held[ResourceType.Coin]);
                Choose(0);
                // 45 - 30 leaves 15 coins. R_FANG_2 now comes after R_PLAIN in the inventory.
                Assert.Equal((15, "R_PLAIN R_FANG_2"), (held[ResourceType.Coin], Owned()));
                Assert.Same(panel, PanelManager.CurrentPanel);   // it stays open for the next upgrade

                // Two relics fill the inventory: a new one takes the place of the one chosen, which drops to the floor.
                PanelManager.Instance.ClosePanel();
                var gem = new GameObject("Gem").AddComponent<RelicPickup>();
                gem.ConfigureFixedRelic(Relic("R_GEM"));
                gem.HandleInteract(player.Core);
                // The inventory is full, so taking the gem opens the selector. Card 0 is now
                // R_PLAIN, given the order checked above.
                Choose(0);
                // The gem's pickup object is deactivated once its relic is taken.
                Assert.Equal(("R_FANG_2 R_GEM", false), (Owned(), gem.gameObject.activeSelf));
                // The swapped-out relic is dropped as a new RelicPickup that resolves to the plain
                // relic.
                Assert.Same(plain, Object.FindObjectsOfType<RelicPickup>().Single(pickup => pickup != gem).ResolvedRelic);
                // The panel closes after a swap.
                Assert.Null(PanelManager.CurrentPanel);
            }
            finally
            {
                Unload(typeof(RelicConfig), typeof(PickupConfig), typeof(POBPrefabConfig), typeof(EffectsConfig));
            }
        }

        [Fact]
        public void ASavedRelicWhoseAssetIsMissingAtLoadIsKeptByTheNextSave() => DialogueTests.InFreshDataFolder(() =>
        {
            Scene();
            var player = Hero((StatType.Health, 100));
            var mode = POBSceneManager.CurrentRunMode;
            // The run mode is switched to Basic for the load and the save, then restored.
            POBSceneManager.CurrentRunMode = GameRunMode.Basic;
            try
            {
                // No RelicDataSO has this ID. After a load and a save, the saved list must still
                // contain it rather than drop it.
                SaveUtilities.AddPermKey(SaveUtilities.RelicKey, new List<string> { "R_LOST" });
                player.Inventory.LoadData();
                player.Inventory.SaveData();
                Assert.Equal(new[] { "R_LOST" }, SaveUtilities.LoadPermKey(SaveUtilities.RelicKey, new List<string>()));
            }
            finally
            {
                POBSceneManager.CurrentRunMode = mode;
            }
        });

        /// <summary>
        /// Builds a dialogue condition for the actor Mira. Only the id, affection, persistence,
        /// seen prerequisites and hurt flag vary between lines. The hurt flag goes with LessThan,
        /// Health and 0.5, the half-health check the test relies on.
        /// </summary>
        private static DialogueCondition Line(int id, int affection, bool persistent = false, int[] seen = null, bool hurt = false) =>
            new("Mira", id, persistent, false, 0, seen ?? new int[0], affection, false, default, 0, 0, 0, 0, null, new CardDataSO[0], new TalentDataSO[0],
                new Dictionary<ResourceType, int>(), hurt, ComparisonType.LessThan, StatType.Health, true, 0.5f, null, 0, new string[0]);

        [Fact]
        public void AnNpcOffersANewLineOnlyOnceItsAffectionPreconditionsAndThePlayersStatsAllowIt() => DialogueTests.InFreshDataFolder(() =>
        {
            Scene();
            Stands();
            var player = Hero((StatType.Health, 100));
            var npcs = new GameObject("NPCs").AddComponent<NPCManager>();
            var dialogue = ScriptableObject.CreateInstance<DialogueConfig>();
            dialogue.Conditions.AddRange(new[] { Line(1, 5), Line(2, 0, seen: new[] { 1 }, hurt: true), Line(3, 0, persistent: true) });
            dialogue.InitializeCurrent();
            var data = Set(ScriptableObject.CreateInstance<NPCDataSO>(), ("Actor", "Mira"), ("DefaultNPC", true));
            data.name = "Mira";
            var body = new GameObject("Mira");
            body.SetActive(false);
            Set(body.AddComponent<NPCPickup>(), ("data", data));
            // currentRoomName is a private static field, so it is set through reflection and its
            // old value is restored in finally.
            var room = typeof(POBSceneManager).GetField("currentRoomName", BindingFlags.NonPublic | BindingFlags.Static);
            var previous = room.GetValue(null);
            room.SetValue(null, "Camp");   // NPCs are kept by the room they stand in
            try
            {
                // The relationship is set before the body activates and registers.
                npcs.ChangeRelationship("Mira", 0);
                body.SetActive(true);   // registers: only the persistent line is open, which is not news
                // This is the instance of the config's NewConversationIcon, named with Unity's
                // (Clone) suffix.
                var icon = body.transform.Find("New(Clone)").gameObject;
                // Offered reloads the NPC state from the current save slot before reading the
                // icon, so save edits and stat changes are picked up.
                bool Offered() { npcs.ForceReloadFromCurrentSlot(); return icon.activeSelf; }
                Assert.False(icon.activeSelf);
                npcs.ChangeRelationship("Mira", 5);
                Assert.True(Offered());
                SaveUtilities.AddPermKeyAndFlush("dialogueHistory", new Dictionary<string, HashSet<int>> { ["Mira"] = new() { 1 } });
                Assert.False(Offered());   // line 1 was seen; line 2 follows it but waits for the player below half health
                // 100 - 60 leaves 40 health, below half of 100.
                player.Stats.DecreaseCurrent(StatType.Health, 60);
                Assert.True(Offered());
            }
            finally
            {
                room.SetValue(null, previous);
                // The NPC manager is destroyed at once, so it does not carry over into other
                // tests.
                Object.DestroyImmediate(npcs.gameObject);
                foreach (var config in new[] { typeof(DialogueConfig), typeof(PickupConfig), typeof(POBPrefabConfig), typeof(EffectsConfig) })
                    typeof(ConfigInitSingleton<>).MakeGenericType(config).GetProperty("Current").SetValue(null, null);
            }
        });

        [Fact]
        public void TheTalentTreeShowsTalentsOwnedSourcesRevealOneStepAheadAndKeepsThemOnceSeen() => DialogueTests.InFreshDataFolder(() =>
        {
            Scene();
            // talentById is a private static dictionary. Its entries are copied, the dictionary is
            // filled with only these three talents, and the copy is written back in finally.
            var byId = (Dictionary<string, TalentDataSO>)typeof(POBAssets).GetField("talentById", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var saved = byId.ToList();
            // Each talent stacks to 2 and costs nothing. A talent with a predecessor requires it
            // and is visible only once that predecessor is owned, while the root is always
            // visible.
            TalentDataSO Talent(string id, TalentDataSO after = null) => Set(ScriptableObject.CreateInstance<TalentDataSO>(), ("ID", id), ("MaxStacks", 2), ("ResourcesCost", new Dictionary<ResourceType, int>()),
                ("PrerequisiteTalents", after ? new[] { after } : new TalentDataSO[0]), ("VisibilityRequirement", after ? QuestUnlockRequirement.TalentOwned(after) : QuestUnlockRequirement.AlwaysUnlocked));
            var root = Talent("T_ROOT");
            var mid = Talent("T_MID", root);
            var far = Talent("T_FAR", mid);
            byId.Clear();
            foreach (var talent in new[] { root, mid, far }) byId[talent.ID] = talent;
            ScriptableObject.CreateInstance<TalentConfig>().InitializeCurrent();
            var player = Hero((StatType.Health, 100));
            // Each call builds a new generator with a node template that has a button, an icon, a
            // background and a stacks label.
            TalentUIGenerator Tree()
            {
                var tree = new GameObject("Tree").AddComponent<TalentUIGenerator>();
                var node = new GameObject("Node", typeof(RectTransform), typeof(Button));
                var element = Set(node.AddComponent<TalentUIElement>(), ("button", node.GetComponent<Button>()), ("iconImage", Child<Image>(node.transform, "Icon")),
                    ("iconBG", Child<Image>(node.transform, "Back")), ("stacks", Child<TextMeshProUGUI>(node.transform, "Stacks")));
                return Set(tree, ("talentPrefab", element), ("talentContainer", Child<RectTransform>(tree, "Container")));
            }
            string Shown(TalentUIGenerator tree)
            {
                // The UI is rebuilt, and the result reads as the shown talents, then the previewed
                // talents, each sorted by ID.
                tree.InitializeTalentUI();
                string Ids(IEnumerable<TalentDataSO> talents) => string.Join(" ", talents.Select(talent => talent.ID).OrderBy(id => id));
                return Ids(tree.TalentUIElements.Keys) + " / " + Ids(tree.PreviewTalentUIElements.Keys);
            }
            try
            {
                var tree = Tree();
                // With nothing owned, the root is shown and its successor is previewed one step
                // ahead.
                Assert.Equal("T_ROOT / T_MID", Shown(tree));
                SubjectEvent<AddTalentEvent, Core, TalentDataSO>.Trigger(player.Core, root);
                // Owning the root moves T_MID into the shown set, and T_FAR becomes the preview.
                Assert.Equal("T_MID T_ROOT / T_FAR", Shown(tree));
                SubjectEvent<RemoveTalentEvent, Core, TalentDataSO>.Trigger(player.Core, root);
                // The tree is built fresh here, so the kept state does not depend on the first
                // generator.
                Assert.Equal("T_MID T_ROOT / T_FAR", Shown(Tree()));   // once seen, a talent stays on the tree
            }
            finally
            {
                byId.Clear();
                foreach (var (id, talent) in saved) byId[id] = talent;
                typeof(ConfigInitSingleton<TalentConfig>).GetProperty("Current").SetValue(null, null);
            }
        });

        [Fact]
        public void TheTrainingOverlayListsOnlyCollectedRelicsThePlayerCanTakeAndRebuildsAfterEachChange()
        {
            Scene();
            var names = ScriptableObject.CreateInstance<PixelCrushers.TextTable>();
            Set(ScriptableObject.CreateInstance<TextConfig>(), ("RelicName", names)).InitializeCurrent();
            ConfigInitSingleton<TextConfig>.Current.RarityImages[ItemRarity.I] = Color.white;   // the alert names the relic in its colour
            var config = ScriptableObject.CreateInstance<RelicConfig>();
            RelicDataSO Relic(string id, RelicDataSO from = null, bool consoleOnly = false)
            {
                // Each relic's default-language name is its own ID, so list labels read as IDs.
                names.SetFieldTextForLanguage(id, "Default", id);
                // Each relic is registered in the config's RelicData under its ID.
                var relic = config.RelicData[id] = Set(ScriptableObject.CreateInstance<RelicDataSO>(), ("ID", id), ("UpgradeFrom", from), ("ConsoleOnly", consoleOnly));
                if (from) Set(from, ("UpgradeTo", relic));
                return relic;
            }
            var fang = Relic("R_FANG");
            Relic("R_FANG_2", fang);
            Relic("R_PLAIN");
            // R_DEBUG is console-only. It is collected, yet it never appears in the list.
            Relic("R_DEBUG", consoleOnly: true);
            // R_UNSEEN is never added to the collected set, so it is never listed.
            Relic("R_UNSEEN");
            config.InitializeCurrent();
            // This keeps only the IDs for which Add returned true, so finally removes only the IDs
            // this test added.
            var collected = new[] { "R_FANG", "R_FANG_2", "R_PLAIN", "R_DEBUG" }.Where(SaveUtilities.CollectedRelicIDs.Add).ToList();
            var player = Hero((StatType.Health, 100));
            player.Inventory.RelicInventory.TryAddRelic(fang);
            var room = typeof(POBSceneManager).GetProperty(nameof(POBSceneManager.CurrentRoomType));
            var previous = POBSceneManager.CurrentRoomType;
            // CurrentRoomType is set through reflection to the training room, and the previous
            // value is restored in finally.
            room.SetValue(null, RoomType.TrainingRoom);
            var root = new GameObject("Overlay");
            // The overlay stays inactive until its fields are set by name.
            root.SetActive(false);
            var overlay = root.AddComponent<TrainingOverlay>();
            var item = new GameObject("Item", typeof(Button));
            Child<TextMeshProUGUI>(item.transform, "Label");
            var content = Child<Transform>(overlay, "Content");
            Button Tab(string name) => Child<Button>(overlay, name);
            Set(overlay, ("relicTabButton", Tab("Relics")), ("clearRelicsButton", Tab("Clear")), ("contentRoot", content), ("itemButtonPrefab", item.GetComponent<Button>()));
            string Listed()
            {
                EngineLoop.Tick();   // the replaced buttons leave at the end of the frame
                return string.Join(" ", Enumerable.Range(0, content.childCount).Select(i => content.GetChild(i).GetComponentInChildren<TextMeshProUGUI>().text));
            }
            try
            {
                root.SetActive(true);
                overlay.transform.Find("Relics").GetComponent<Button>().onClick.Invoke();
                Assert.Equal("R_FANG_2 R_PLAIN", Listed());   // the owned fang can only be upgraded
                // Clicking R_PLAIN gives it to the player, and it leaves the list.
                content.GetChild(1).GetComponent<Button>().onClick.Invoke();
                Assert.Equal("R_FANG_2", Listed());
                // Clicking R_FANG_2 upgrades the owned fang. The list empties, and the inventory
                // holds R_PLAIN then R_FANG_2.
                content.GetChild(0).GetComponent<Button>().onClick.Invoke();
                Assert.Equal(("", "R_PLAIN R_FANG_2"), (Listed(), string.Join(" ", player.Inventory.RelicInventory.Relics.Select(relic => relic.ID))));
                // After Clear, every collected relic that is not console-only is listed again,
                // R_FANG included.
                overlay.transform.Find("Clear").GetComponent<Button>().onClick.Invoke();
                Assert.Equal("R_FANG R_FANG_2 R_PLAIN", Listed());
            }
            finally
            {
                room.SetValue(null, previous);
                // The training service's context is cleared, so it does not carry over into later
                // tests.
                TrainingService.ClearContext();
                foreach (var id in collected) SaveUtilities.CollectedRelicIDs.Remove(id);
                foreach (var type in new[] { typeof(TextConfig), typeof(RelicConfig) })
                    typeof(ConfigInitSingleton<>).MakeGenericType(type).GetProperty("Current").SetValue(null, null);
            }
        }
    }
}
