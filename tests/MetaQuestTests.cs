/*
 * Checks the quest flow as dialogue nodes drive it. Lua calls accept a quest registered with
 * POBQuestRuntime, feed it kill events and submit it, while a POBQuestStateGate switches objects
 * on and off as the quest's state matches. EngineLoop.Run gives each step time to settle before
 * the state is read. Configs are registered before use and unregistered in finally, so later tests
 * do not see these quest ids.
 */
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
        /// <summary>
        /// Each quest needs the given number of Slime kills, reported as Quest.EntityKilled events.
        /// </summary>
        private static QuestConfigSO Quest(string id, QuestLifecycle lifecycle, int amount)
        {
            var config = ScriptableObject.CreateInstance<POBQuestConfigSO>();
            (config.questId, config.lifecycle) = (id, lifecycle);
            config.Conditions.Add(new QuestCondition { EventName = "Quest.EntityKilled", TargetId = "Slime", RequiredAmount = amount });
            return config;
        }

        [Fact]
        public void DialogueNodesAcceptAdvanceAndSubmitAQuestWhileGatesFollowItsState()
        {
            EngineLoop.Reset();
            Start.Program.Boot();
            new GameObject("Quests").AddComponent<QuestManager>();
            POBQuestRuntime.RegisterConfigs(new[] { Quest("meta_hunt", QuestLifecycle.None, 3), Quest("meta_daily", QuestLifecycle.Repeatable, 1) });
            var (wall, door, host) = (new GameObject("Wall"), new GameObject("Door"), new GameObject("Gate"));
            // The host stays inactive while the gate's fields are set, so they are already in
            // place when it is activated.
            host.SetActive(false);
            Set(Set(Set(host.AddComponent<POBQuestStateGate>(), "questId", "meta_hunt"), "enableWhenMatched", new[] { door }), "disableWhenMatched", new[] { wall });
            host.SetActive(true);
            try
            {
                // Before the quest is accepted, the gate keeps the door switched off.
                Assert.False(door.activeSelf);
                // The submit before any accept has no effect, and the padded id is still accepted,
                // so ids are trimmed.
                Lua.Run("POB_SubmitQuest(\"meta_hunt\"); POB_AcceptQuest(\" meta_hunt \")");
                EngineLoop.Run(0.2f);
                Assert.Equal(QuestState.Active, POBQuestRuntime.GetState("meta_hunt"));

                // Amounts from Lua round and count at least once; bad amounts are refused.
                Lua.Run("POB_QuestEvent(\"Quest.EntityKilled\", \"Slime\", 0)");
                // The -2 is refused, so the only progress is the Lua amount of 0 counted as one
                // kill, giving 1/3.
                Assert.False(POBQuestRuntime.TryProcessConditionEvent("Quest.EntityKilled", "Slime", -2));
                Assert.Equal("1/3", POBQuestRuntime.GetQuestSnapshots(POBQuestSnapshotFilter.Active).Single().Objectives.Single().ProgressText);
                // Submitting at 1/3 leaves the quest Active.
                Lua.Run("POB_SubmitQuest(\"meta_hunt\")");
                EngineLoop.Run(0.2f);
                Assert.Equal(QuestState.Active, POBQuestRuntime.GetState("meta_hunt"));
                // 1.6 rounds to 2, bringing the count to 3/3, and the padded event name is trimmed
                // as well, so this submit succeeds.
                Lua.Run("POB_QuestEvent(\" Quest.EntityKilled \", \"Slime\", 1.6); POB_SubmitQuest(\"meta_hunt\")");
                EngineLoop.Run(0.2f);
                Assert.Equal(QuestState.Submitted, POBQuestRuntime.GetState("meta_hunt"));
                // The Submitted state matches the gate, which enables the door and disables the
                // wall.
                Assert.True(door.activeSelf);
                Assert.False(wall.activeSelf);

                // A one-time quest is not offered again; a repeatable one is, and may be dropped while active.
                Assert.Equal("Quest has already been submitted.", POBQuestRuntime.GetAcceptStatusAsync("meta_hunt").GetAwaiter().GetResult().Reason);
                // An unregistered id cannot be accepted.
                Assert.False(POBQuestRuntime.GetAcceptStatusAsync("nope").GetAwaiter().GetResult().CanAccept);
                Assert.True(POBQuestRuntime.TryAcceptQuestAsync("meta_daily").GetAwaiter().GetResult());
                Assert.True(POBQuestRuntime.TryAbandonQuestAsync("meta_daily").GetAwaiter().GetResult());
                // A second abandon fails because the quest is no longer active.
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
