/*
 * Checks that kills reported through POBQuestEventBridge emit objective signals and advance an
 * accepted quest, except during a training run. An in-memory config source is registered before
 * the QuestManager is added. A handler on POBObjectiveSignalHub.SignalEmitted records each
 * signal's event name and target. The finally block removes the handler, resets the run mode and
 * unregisters the config source.
 */
using System;
using System.Collections.Generic;
using DALROVO;
using TelnoLio.Quest;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class WorldSignalTests
    {
        /// <summary>
        /// Returns its own list, so quests added after registration are there when configs are
        /// loaded.
        /// </summary>
        private sealed class Configs : IQuestConfigSource
        {
            public readonly List<QuestConfigSO> List = new List<QuestConfigSO>();
            public IReadOnlyList<QuestConfigSO> LoadConfigs() => List;
        }

        [Fact]
        public void KillsReportedByTheGameAdvanceTheQuestsThatCountThemOutsideTraining()
        {
            EngineLoop.Reset();
            // A boot empties the signal hub but not the quest adapter's flag: let go of it, so the
            // quest manager below subscribes it afresh.
            typeof(Player).Assembly.GetType("DALROVO.POBObjectiveQuestAdapter").GetMethod("Dispose").Invoke(null, null);
            var configs = new Configs();
            var quest = ScriptableObject.CreateInstance<QuestConfigSO>();
            quest.questId = "burn";
            // The quest needs two kills of Slime by Fireball plus one plain Slime kill.
            quest.Conditions.Add(new QuestCondition { EventName = "POB.Quest.SkillEntityKilled", TargetId = "Fireball:Slime", RequiredAmount = 2 });
            quest.Conditions.Add(new QuestCondition { EventName = "Quest.EntityKilled", TargetId = "Slime", RequiredAmount = 1 });
            configs.List.Add(quest);
            QuestServiceRegistry.SetConfigSource(configs);
            var manager = new GameObject("Quests").AddComponent<QuestManager>();
            var signals = new List<string>();
            Action<POBObjectiveSignal> record = signal => signals.Add(signal.EventName + " " + signal.TargetId);
            POBObjectiveSignalHub.SignalEmitted += record;
            try
            {
                Assert.True(manager.AcceptQuest("burn"));
                POBQuestEventBridge.NotifySkillEntityKilled(" Fireball ", "Slime");
                POBQuestEventBridge.NotifySkillEntityKilled(" ", "Slime");
                // The padded " Fireball " is trimmed and gives two signals, the skill alone and
                // skill:target, while the blank skill name gives none.
                Assert.Equal(new[] { "POB.Quest.SkillEntityKilled Fireball", "POB.Quest.SkillEntityKilled Fireball:Slime" }, signals);

                // Kills in the training room count for nothing.
                POBSceneManager.CurrentRunMode = GameRunMode.Training;
                POBQuestEventBridge.NotifySkillEntityKilled("Fireball", "Slime");
                POBQuestEventBridge.NotifyEntityKilled("Slime");
                // Neither kill in training adds a signal.
                Assert.Equal(2, signals.Count);
                POBSceneManager.CurrentRunMode = GameRunMode.Basic;

                POBQuestEventBridge.NotifySkillEntityKilled("Fireball", "Slime");
                // This is the second Fireball:Slime kill, meeting 2 of 2, but the quest stays
                // Active until the Slime kill condition is met too.
                Assert.Equal(QuestState.Active, manager.GetQuestState("burn"));
                POBQuestEventBridge.NotifyEntityKilled("Slime");
                Assert.Equal(QuestState.Successful, manager.GetQuestState("burn"));
            }
            finally
            {
                POBObjectiveSignalHub.SignalEmitted -= record;
                POBSceneManager.CurrentRunMode = GameRunMode.None;
                QuestServiceRegistry.SetConfigSource(null);
            }
        }
    }
}
