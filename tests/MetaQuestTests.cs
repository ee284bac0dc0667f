using System.Linq;
using DALROVO;
using PixelCrushers.DialogueSystem;
using TelnoLio.Quest;
using UnityEngine;
using Xunit;
using static Tests.DialogueTests;

namespace Tests
{
    // The game's quest runtime as dialogue nodes drive it: the POB_* Lua functions, POBQuestRuntime, the scene gates.
    public class MetaQuestTests
    {
        private static QuestConfigSO Quest(string id, QuestLifecycle lifecycle, string target, int amount)
        {
            var config = ScriptableObject.CreateInstance<POBQuestConfigSO>();
            config.questId = id;
            config.lifecycle = lifecycle;
            config.Conditions.Add(new QuestCondition { EventName = "Quest.EntityKilled", TargetId = target, RequiredAmount = amount });
            return config;
        }

        private static void Settle() => EngineLoop.Run(0.2f);

        [Fact]
        public void DialogueNodesAcceptAdvanceAndSubmitAQuestWhileGatesFollowItsState()
        {
            EngineLoop.Reset();
            Start.Program.Boot();
            new GameObject("Quests").AddComponent<QuestManager>();
            Assert.True(POBQuestRuntime.RegisterConfig(Quest("meta_hunt", QuestLifecycle.None, "Slime", 3)));
            Assert.True(POBQuestRuntime.RegisterConfig(Quest("meta_daily", QuestLifecycle.Repeatable, "Bat", 1)));
            var wall = new GameObject("Wall");
            var door = new GameObject("Door");
            var host = new GameObject("Gate");
            host.SetActive(false);
            var gate = host.AddComponent<POBQuestStateGate>();
            Set(Set(Set(gate, "questId", "meta_hunt"), "enableWhenMatched", new[] { door }), "disableWhenMatched", new[] { wall });
            host.SetActive(true);
            try
            {
                Assert.False(door.activeSelf);
                Lua.Run("POB_SubmitQuest(\"meta_hunt\")");
                Lua.Run("POB_AcceptQuest(\" meta_hunt \")");
                Settle();
                Assert.Equal(QuestState.Active, POBQuestRuntime.GetState("meta_hunt"));

                // Amounts from Lua round and count at least once; other targets and bad amounts are refused.
                Lua.Run("POB_QuestEvent(\"Quest.EntityKilled\", \"Slime\", 0)");
                Assert.False(POBQuestRuntime.TryProcessConditionEvent("Quest.EntityKilled", "Slime", -2));
                Assert.True(POBQuestRuntime.TryProcessConditionEvent(" Quest.EntityKilled ", "Bat", 5));
                var objective = POBQuestRuntime.GetQuestSnapshots(POBQuestSnapshotFilter.Active).Single().Objectives.Single();
                Assert.Equal("1/3", objective.ProgressText);
                Lua.Run("POB_SubmitQuest(\"meta_hunt\")");
                Settle();
                Assert.Equal(QuestState.Active, POBQuestRuntime.GetState("meta_hunt"));

                Lua.Run("POB_QuestEvent(\"Quest.EntityKilled\", \"Slime\", 1.6)");
                Assert.Equal(QuestState.Completed, POBQuestRuntime.GetState("meta_hunt"));
                Assert.False(door.activeSelf);
                Lua.Run("POB_SubmitQuest(\"meta_hunt\")");
                Settle();
                Assert.Equal(QuestState.Submitted, POBQuestRuntime.GetState("meta_hunt"));
                Assert.True(door.activeSelf);
                Assert.False(wall.activeSelf);
                Assert.Equal(1, POBQuestRuntime.GetHistorySnapshots().Single(h => h.QuestId == "meta_hunt").CompletionCount);
                Assert.Contains("meta_hunt", POBQuestRuntime.GetQuestSnapshots(POBQuestSnapshotFilter.Completed).Select(q => q.QuestId));

                // A one-time quest is not offered again; a repeatable one is, once submitted.
                var again = POBQuestRuntime.GetAcceptStatusAsync("meta_hunt").GetAwaiter().GetResult();
                Assert.False(again.CanAccept);
                Assert.Equal("Quest has already been submitted.", again.Reason);
                Assert.False(POBQuestRuntime.GetAcceptStatusAsync("nope").GetAwaiter().GetResult().CanAccept);
                Lua.Run("POB_AcceptQuest(\"meta_daily\")");
                Settle();
                Assert.True(POBQuestRuntime.TryAbandonQuestAsync("meta_daily").GetAwaiter().GetResult());
                Assert.Equal(QuestState.Inactive, POBQuestRuntime.GetState("meta_daily"));
                Assert.False(POBQuestRuntime.TryAbandonQuestAsync("meta_daily").GetAwaiter().GetResult());
            }
            finally
            {
                POBQuestRuntime.UnregisterConfigs(new[] { "meta_hunt", "meta_daily" });
                EngineLoop.Reset();
            }
        }
    }
}
