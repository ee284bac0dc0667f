/*
 * Exercises QuestManager alone, with a private Services class that serves as both the config
 * source and the reward service. Quests are built in code with event conditions and one Gold
 * reward each. Then the manager is driven through accept, progress, submit, repeat, save and
 * reload, per-run clearing and abandon. Each test registers its services before creating the
 * manager and clears the registry in finally, because QuestServiceRegistry is static.
 */
using System.Collections.Generic;
using TelnoLio.Core;
using TelnoLio.Quest;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class QuestTests
    {
        /// <summary>
        /// Its own Grant returns false. The payouts the tests check are the strings that
        /// Services.Grant records.
        /// </summary>
        private sealed class Gold : QuestReward
        {
            public override string RewardType => "Gold";
            public override bool Grant() => false;
        }

        /// <summary>
        /// Grant records each payout as "questId:RewardType" and reports success, so the Paid list
        /// shows exactly which quests were paid and in what order.
        /// </summary>
        private sealed class Services : IQuestConfigSource, IQuestRewardService
        {
            public readonly List<QuestConfigSO> Configs = new List<QuestConfigSO>();
            public readonly List<string> Paid = new List<string>();
            public IReadOnlyList<QuestConfigSO> LoadConfigs() => Configs;
            public bool Grant(QuestReward reward, QuestConfigSO quest) { Paid.Add(quest.questId + ":" + reward.RewardType); return true; }
        }

        /// <summary>
        /// Each tuple becomes one condition, in order, so progress index 0 is the first tuple. A
        /// quest given no tuples has no conditions at all.
        /// </summary>
        private static QuestConfigSO Quest(string id, QuestLifecycle lifecycle, params (string eventName, string target, int amount)[] conditions)
        {
            var config = ScriptableObject.CreateInstance<QuestConfigSO>();
            config.questId = id;
            config.lifecycle = lifecycle;
            foreach (var (eventName, target, amount) in conditions)
                config.Conditions.Add(new QuestCondition { EventName = eventName, TargetId = target, RequiredAmount = amount });
            config.Rewards.Add(new Gold());
            return config;
        }

        /// <summary>
        /// The services are registered before the component is added, so they are in place whenever
        /// the manager reads them.
        /// </summary>
        private static QuestManager Manager(Services services)
        {
            QuestServiceRegistry.SetConfigSource(services);
            QuestServiceRegistry.SetRewardService(services);
            return new GameObject("Quests").AddComponent<QuestManager>();
        }

        [Fact]
        public void AnAcceptedQuestProgressesOnItsEventsAndPaysOnSubmit()
        {
            EngineLoop.Reset();
            var services = new Services();
            // hunt needs three Slime kills and one Altar interaction. daily has no conditions and
            // can be taken again.
            services.Configs.Add(Quest("hunt", QuestLifecycle.None, ("Quest.EntityKilled", "Slime", 3), ("Quest.Interacted", "Altar", 1)));
            services.Configs.Add(Quest("daily", QuestLifecycle.Repeatable));
            var manager = Manager(services);
            var raised = new List<string>();
            // The handlers are kept in variables so the same delegates can be unsubscribed in
            // finally.
            System.Action<string> completed = id => raised.Add("completed " + id), submitted = id => raised.Add("submitted " + id);
            EventManager.Subscribe("Quest.Completed", completed);
            EventManager.Subscribe("Quest.Submitted", submitted);
            try
            {
                Assert.Same(manager, QuestManager.Instance);
                Assert.False(manager.CanAcceptQuest("nope", out _));
                Assert.True(manager.AcceptQuest("hunt"));
                // An active quest can't be accepted a second time.
                Assert.False(manager.AcceptQuest("hunt"));

                // A kill of a different target adds nothing.
                manager.ProcessConditionEvent("Quest.EntityKilled", new ConditionEventData("Bat", 5));
                manager.ProcessConditionEvent("Quest.EntityKilled", new ConditionEventData("Slime", 2));
                // Submitting with conditions unmet pays nothing, as the empty Paid list below
                // shows.
                manager.SubmitQuest("hunt");
                Assert.Empty(services.Paid);
                // This raises Slime from 2 past its goal of 3, but progress is held at 3, not 11.
                // The quest stays Active because the Altar condition is still at 0 of 1.
                manager.ProcessConditionEvent("Quest.EntityKilled", new ConditionEventData("Slime", 9));
                Assert.Equal(QuestState.Active, manager.GetQuestState("hunt"));
                Assert.Equal(3, manager.GetConditionProgressCached("hunt")[0].Item2);

                // The last open condition is met, so the quest turns Successful without a submit.
                manager.ProcessConditionEvent("Quest.Interacted", new ConditionEventData("Altar", 1));
                Assert.Equal(QuestState.Successful, manager.GetQuestState("hunt"));
                manager.SubmitQuest("hunt");
                Assert.Equal(new[] { "hunt:Gold" }, services.Paid);
                Assert.Equal(QuestState.TheEnd, manager.GetQuestState("hunt"));
                // A non-repeatable quest at TheEnd can't be accepted again.
                Assert.False(manager.CanAcceptQuest("hunt", out _));

                // A quest with no conditions completes on accept; a repeatable one may be taken again.
                Assert.True(manager.AcceptQuest("daily"));
                manager.SubmitQuest("daily");
                Assert.True(manager.AcceptQuest("daily"));
                // The order shows Completed is raised before Submitted for the same quest, and
                // that accepting the repeatable quest again raises another Completed.
                Assert.Equal(new[] { "completed hunt", "submitted hunt", "completed daily", "submitted daily", "completed daily" }, raised);
            }
            finally
            {
                EventManager.Unsubscribe("Quest.Completed", completed);
                EventManager.Unsubscribe("Quest.Submitted", submitted);
                QuestServiceRegistry.SetConfigSource(null);
                QuestServiceRegistry.SetRewardService(null);
            }
        }

        [Fact]
        public void TheSaveKeepsProgressAndHistoryAndARunClearsOnlyPerRunQuests()
        {
            EngineLoop.Reset();
            var services = new Services();
            // story and run need two Altar interactions each; once has no conditions, so it
            // completes on accept.
            services.Configs.Add(Quest("story", QuestLifecycle.None, ("Quest.Interacted", "Altar", 2)));
            services.Configs.Add(Quest("run", QuestLifecycle.PerRun, ("Quest.Interacted", "Altar", 2)));
            services.Configs.Add(Quest("once", QuestLifecycle.None));
            var manager = Manager(services);
            try
            {
                manager.AcceptQuest("story");
                manager.AcceptQuest("run");
                manager.AcceptQuest("once");
                manager.SubmitQuest("once");
                // A single interaction leaves story and run at 1 of 2.
                manager.ProcessConditionEvent("Quest.Interacted", new ConditionEventData("Altar", 1));
                // The save is turned into a JSON string so that the reset below can't touch it.
                var save = JsonUtility.ToJson(manager.GetSaveData());

                // After the reset, even the finished quest reads Inactive.
                manager.ResetToDefault();
                Assert.Equal(QuestState.Inactive, manager.GetQuestState("once"));
                manager.LoadSaveData(JsonUtility.FromJson<QuestSystemSaveData>(save));
                // The completion history and the partial progress both come back from the JSON.
                Assert.Equal(1, manager.GetQuestCompletionCount("once"));
                Assert.Equal(1, manager.GetConditionProgressCached("story")[0].Item2);

                // Only the PerRun quest goes back to Inactive; the story quest keeps running.
                manager.ClearPerRunQuests();
                Assert.Equal(QuestState.Inactive, manager.GetQuestState("run"));
                Assert.Equal(QuestState.Active, manager.GetQuestState("story"));
                manager.AbandonQuest("story");
                Assert.Equal(QuestState.Inactive, manager.GetQuestState("story"));
                // Abandoning one quest leaves the finished one at TheEnd.
                Assert.Equal(QuestState.TheEnd, manager.GetQuestState("once"));
            }
            finally
            {
                // Clears the static registry so the next test starts with no services set.
                QuestServiceRegistry.SetConfigSource(null);
                QuestServiceRegistry.SetRewardService(null);
            }
        }
    }
}
