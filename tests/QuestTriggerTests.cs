/*
 * Drives a quest through the trigger actions a scene trigger runs, on a booted game with a
 * QuestManager and the static POBQuestRuntime. After each action the engine loop runs. The test
 * reads four quest conditions as a string of 1s and 0s and checks them against the quest's state.
 * An achievement action is checked through the signals it emits. The signal handler, the
 * registered config and the engine loop are all undone in finally.
 */
using System;
using System.Collections.Generic;
using DALROVO;
using TelnoLio.Quest;
using TelnoLio.Trigger;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The quest trigger actions and conditions a scene trigger runs, over the game's quest runtime.
    public class QuestTriggerTests
    {
        [Fact]
        public void TriggerActionsDriveAQuestAndConditionsFollowItsState()
        {
            EngineLoop.Reset();
            Start.Program.Boot();
            new GameObject("Quests").AddComponent<QuestManager>();
            var quest = ScriptableObject.CreateInstance<POBQuestConfigSO>();
            quest.questId = "trig_altar";
            // Two Altar interactions are needed, so a single event leaves the quest Active.
            quest.Conditions.Add(new QuestCondition { EventName = "Quest.Interacted", TargetId = "Altar", RequiredAmount = 2 });
            POBQuestRuntime.RegisterConfigs(new QuestConfigSO[] { quest });
            var (owner, player) = (new GameObject("Trigger"), new GameObject("Player"));
            var signals = new List<string>();
            Action<POBObjectiveSignal> record = signal => signals.Add(signal.EventName + " " + signal.TargetId);
            POBObjectiveSignalHub.SignalEmitted += record;
            // Each action gets the same owner and player objects, and the loop then runs for 0.2
            // before any check.
            void Run(TriggerAction action) { action.Execute(owner, player); EngineLoop.Run(0.2f); }
            // Order: has quest, not has quest, is Successful, is not Successful. For a quest not
            // yet taken this gives "0 1 0 1".
            string Conditions() => string.Join(" ", Array.ConvertAll(new TriggerCondition[]
            {
                new POBHasQuestCondition { QuestId = "trig_altar" },
                new POBHasQuestCondition { QuestId = "trig_altar", Invert = true },
                new POBQuestStateCondition { QuestId = "trig_altar", RequiredState = QuestState.Successful },
                new POBQuestStateCondition { QuestId = "trig_altar", RequiredState = QuestState.Successful, Invert = true },
            }, condition => condition.Evaluate(owner, player) ? "1" : "0"));
            try
            {
                Assert.Equal("0 1 0 1", Conditions());
                // A condition with no quest named never passes, inverted or not.
                Assert.False(new POBHasQuestCondition { QuestId = " ", Invert = true }.Evaluate(owner, player));
                // An empty id fails the same way a blank one does.
                Assert.False(new POBQuestStateCondition { QuestId = "", Invert = true }.Evaluate(owner, player));

                // A submit before the quest is accepted leaves no trace: after the accept the
                // conditions read as an ordinary active quest.
                Run(new SubmitQuestAction { QuestId = "trig_altar" });
                Run(new AcceptQuestAction { QuestId = "trig_altar" });
                Assert.Equal("1 0 0 1", Conditions());

                // An event counts at least once, whatever amount the trigger holds.
                Run(new QuestEventAction { EventName = "Quest.Interacted", TargetId = "Altar", Amount = 0 });
                Assert.Equal(QuestState.Active, POBQuestRuntime.GetState("trig_altar"));
                Run(new QuestEventAction { EventName = "Quest.Interacted", TargetId = "Altar" });
                Assert.Equal("1 0 1 0", Conditions());

                Run(new SubmitQuestAction { QuestId = "trig_altar" });
                Assert.Equal(QuestState.TheEnd, POBQuestRuntime.GetState("trig_altar"));
                // Once the quest is submitted and at TheEnd, the has-quest condition reads 0
                // again.
                Assert.Equal("0 1 0 1", Conditions());

                Run(new TriggerAchievementAction { AchievementId = "" });
                Run(new TriggerAchievementAction { AchievementId = "ACH_ALTAR" });
                // The empty id emits no achievement signal, so filtering by the prefix leaves only
                // the ACH_ALTAR one.
                Assert.Equal(new[] { "POB.Objective.AchievementUnlocked ACH_ALTAR" }, signals.FindAll(s => s.StartsWith("POB.Objective.Achievement")));
            }
            finally
            {
                POBObjectiveSignalHub.SignalEmitted -= record;
                POBQuestRuntime.UnregisterConfigs(new[] { "trig_altar" });
                EngineLoop.Reset();
            }
        }
    }
}
