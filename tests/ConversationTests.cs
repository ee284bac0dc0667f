/*
 * Drives a conversation from an NPC pickup to the Dialogue panel, using a Dialogue System database
 * built in code. Talk assembles the scene and returns the NPC inactive, so each test can set
 * affection and register its DialogueConfig conditions before activating it. Reply and Seen read
 * what one interaction shows and what it recorded in the permanent dialogue history. Leave undoes
 * the shared state, and each test's finally block runs it.
 */
using System.Collections.Generic;
using System.Linq;
using DALROVO;
using DALROVO.CoreSystem.StatsSystem;
using DALROVO.AbilitySystem;
using DALROVO.Item;
using Febucci.UI.Core;
using PixelCrushers.DialogueSystem;
using TelnoLio.Quest;
using UnityEngine;
using UnityEngine.UI;
using Xunit;
using static Tests.EntityTests;
using static Tests.PlayerTests;

namespace Tests
{
    // Talking to an NPC: the pickup's interaction, NPCManager's line choice, the Dialogue panel through DialogueController, the Dialogue System.
    public class ConversationTests
    {
        // The scene around a talk: camera rig, Dialogue panel, Dialogue Manager with the NPC's conversation, the pickup stands, the player, Mira.
        private static (DialoguePanel panel, NPCPickup mira, Player player, DialogueDatabase db) Talk(params DialogueEntry[] lines)
        {
            Scene();
            CameraRig();
            var panel = Panel<DialoguePanel>(POBPanelKey.Dialogue, prefab => Set(prefab, ("dialogueUI", Child<StandardDialogueUI>(prefab, "Normal")),
                ("typewriter", Child<TypewriterCore>(prefab, "Text")), ("playerImage", Child<Image>(prefab, "Player")), ("npcImage", Child<Image>(prefab, "Npc"))));
            var host = new GameObject("Dialogue");
            // Kept inactive while its fields are set: Unity runs a component's Awake when its
            // object is activated, so the controller starts with the canvas and the Normal panel
            // mapping already in place.
            host.SetActive(false);
            Set(host.AddComponent<DialogueController>(), ("dialogueCanvas", host.AddComponent<Canvas>()),
                ("dialoguePanel", new Dictionary<DialoguePanelType, StandardDialogueUI> { [DialoguePanelType.Normal] = panel.GetComponentInChildren<StandardDialogueUI>(true) }));
            host.SetActive(true);
            var db = ScriptableObject.CreateInstance<DialogueDatabase>();
            // Actor 901 is the player and 902 is Mira, matching the conversation's actor and
            // conversant and the ids each added line is given below.
            db.actors.AddRange(new[] { new Actor { id = 901, Name = "Player", IsPlayer = true }, new Actor { id = 902, Name = "Mira" } });
            var talk = new Conversation { id = 900, Title = "Mira/Talk", ActorID = 902, ConversantID = 901 };
            // Entry 0 is the start node and links only to entry 1, so a talk begun from the start
            // shows "Hello.", which the fallback test relies on.
            talk.dialogueEntries.Add(new DialogueEntry { id = 0, conversationID = 900, outgoingLinks = { new Link(900, 0, 900, 1) } });
            talk.dialogueEntries.Add(new DialogueEntry { id = 1, conversationID = 900, ActorID = 902, ConversantID = 901, DialogueText = "Hello." });
            // Callers give only ids, text, conditions, scripts and links; each line is stamped
            // here with conversation 900 and the same speaker pair.
            foreach (var line in lines) { line.conversationID = 900; line.ActorID = 902; line.ConversantID = 901; talk.dialogueEntries.Add(line); }
            db.conversations.Add(talk);
            var manager = new GameObject("Dialogue Manager");
            // Inactive for the same reason as the controller host, so the database is set before
            // the Dialogue System controller starts.
            manager.SetActive(false);
            manager.AddComponent<DialogueSystemController>().initialDatabase = db;
            manager.SetActive(true);

            PlayerJobsTests.Stands();
            var player = Hero((StatType.Health, 100));
            new GameObject("NPCs").AddComponent<NPCManager>();
            // The NPC data ties the pickup to the actor "Mira" and the conversation title
            // "Mira/Talk"; the asset name matches the actor.
            var data = Set(ScriptableObject.CreateInstance<NPCDataSO>(), ("Actor", "Mira"), ("DefaultNPC", true), ("Conversation", "Mira/Talk"));
            data.name = "Mira";
            Room.SetValue(null, "Camp");   // NPCs are kept by the room they stand in
            var body = new GameObject("Mira");
            body.SetActive(false);
            var mira = Set(body.AddComponent<NPCPickup>(), ("data", data));
            return (panel, mira, player, db);
        }

        /// <summary>
        /// Only the entry id, priority and affection vary; every other argument is an empty
        /// collection, zero, false, null or default.
        /// </summary>
        private static DialogueCondition Line(int id, int priority, int affection) =>
            new("Mira", id, false, false, priority, new int[0], affection, false, default, 0, 0, 0, 0, null, new CardDataSO[0], new TalentDataSO[0],
                new Dictionary<ResourceType, int>(), false, ComparisonType.LessThan, StatType.Health, false, 0, null, 0, new string[0]);

        /// <summary>
        /// The current room name is a private static field, so it is written through reflection;
        /// Talk sets it and Leave clears it.
        /// </summary>
        private static readonly System.Reflection.FieldInfo Room = typeof(POBSceneManager).GetField("currentRoomName", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

        private static void Leave(DialogueDatabase db)
        {
            Room.SetValue(null, null);
            Quit();
            // DialogueManager's master database is static, so the conversation and actors Talk
            // added are removed, leaving the next Talk's ids 900, 901 and 902 as the only ones.
            DialogueManager.StopConversation();
            DialogueManager.masterDatabase.conversations.RemoveAll(c => db.conversations.Contains(c));
            DialogueManager.masterDatabase.actors.RemoveAll(a => db.actors.Contains(a));
            Unload(typeof(DialogueConfig), typeof(PickupConfig), typeof(POBPrefabConfig), typeof(EffectsConfig));
        }

        private static string Reply(NPCPickup mira, Player player, DialoguePanel panel)
        {
            mira.HandleInteract(player.Core);
            EngineLoop.Tick();
            var line = panel.GetComponentInChildren<StandardDialogueUI>(true).currentSubtitle.formattedText.text;
            // Continues once past the line read; the fallback test's lines have no outgoing links,
            // so this ends each talk before the next Reply.
            panel.ContinueDialogue();
            return line;
        }

        private static HashSet<int> Seen() =>
            SaveUtilities.LoadPermKey("dialogueHistory", new Dictionary<string, HashSet<int>>()).GetValueOrDefault("Mira") ?? new HashSet<int>();

        [Fact]
        public void TalkingToAnNpcPlaysTheChosenLineOnTheDialoguePanelRunsItsLuaAndRecordsItAsSeen() => DialogueTests.InFreshDataFolder(() =>
        {
            // The entry's Lua accepts the quest, and its link leads to entry 6, so two lines play
            // after the interaction.
            var offer = new DialogueEntry { id = 5, DialogueText = "Will you hunt for me?", userScript = "POB_AcceptQuest(\"talk_hunt\")", outgoingLinks = { new Link(900, 5, 900, 6) } };
            var (panel, mira, player, db) = Talk(offer, new DialogueEntry { id = 6, DialogueText = "Thank you." });
            new GameObject("Quests").AddComponent<QuestManager>();
            var quest = ScriptableObject.CreateInstance<POBQuestConfigSO>();
            quest.questId = "talk_hunt";
            quest.Conditions.Add(new QuestCondition { EventName = "Quest.EntityKilled", TargetId = "Slime", RequiredAmount = 1 });
            POBQuestRuntime.RegisterConfigs(new[] { quest });
            var dialogue = ScriptableObject.CreateInstance<DialogueConfig>();
            // A single condition: entry 5 at priority 0, needing affection 3, which the
            // relationship set below meets exactly.
            dialogue.Conditions.AddRange(new[] { Line(5, 0, 3) });
            dialogue.InitializeCurrent();
            try
            {
                NPCManager.Instance.ChangeRelationship("Mira", 3);
                mira.gameObject.SetActive(true);
                mira.HandleInteract(player.Core);
                EngineLoop.Run(0.2f);
                var ui = panel.GetComponentInChildren<StandardDialogueUI>(true);
                Assert.Same(panel, PanelManager.CurrentPanel);
                Assert.Equal("Will you hunt for me?", ui.currentSubtitle.formattedText.text);
                // The quest can only turn Active through the entry's Lua here, so this shows the
                // script ran when the line played.
                Assert.Equal(QuestState.Active, POBQuestRuntime.GetState("talk_hunt"));
                Assert.Equal(new[] { 5 }, Seen());
                panel.ContinueDialogue();
                Assert.Equal("Thank you.", ui.currentSubtitle.formattedText.text);
                panel.ContinueDialogue();
                Assert.False(DialogueManager.isConversationActive);
                Assert.Null(PanelManager.CurrentPanel);
            }
            finally
            {
                POBQuestRuntime.UnregisterConfigs(new[] { "talk_hunt" });
                Leave(db);
            }
        });

        [Fact]
        public void AnNpcSaysItsHighestPriorityUnseenLinesFirstAndFallsBackToTheStartWhenTheChosenLineCannotPlay() => DialogueTests.InFreshDataFolder(() =>
        {
            var (panel, mira, player, db) = Talk(new DialogueEntry { id = 5, DialogueText = "A" }, new DialogueEntry { id = 7, DialogueText = "B" },
                new DialogueEntry { id = 9, DialogueText = "C", conditionsString = "Variable[\"talk_gate\"] == true" });
            var dialogue = ScriptableObject.CreateInstance<DialogueConfig>();
            // Entries 5 and 7 share priority 2 and 9 has priority 1, so 5 and 7 come first, in
            // either order, and 9 after them.
            dialogue.Conditions.AddRange(new[] { Line(9, 1, 0), Line(5, 2, 0), Line(7, 2, 0) });
            dialogue.InitializeCurrent();
            try
            {
                NPCManager.Instance.ChangeRelationship("Mira", 0);
                mira.gameObject.SetActive(true);
                var first = Reply(mira, player, panel);
                // Equal priorities leave the order of A and B open, so either is accepted and the
                // second talk must give the other.
                Assert.Contains(first, new[] { "A", "B" });
                Assert.Equal(first == "A" ? "B" : "A", Reply(mira, player, panel));
                // Line 9 is next, but its entry's condition fails: the talk starts over from the greeting, and 9 stays unseen.
                Assert.Equal("Hello.", Reply(mira, player, panel));
                // Order() is needed because the history is a hash set with no fixed order.
                Assert.Equal(new[] { 5, 7 }, Seen().Order());
                Assert.Null(PanelManager.CurrentPanel);
            }
            finally
            {
                Leave(db);
            }
        });
    }
}
