/*
 * Checks the lobby quest board end to end on a fresh save folder, through a real QuestManager, the
 * quest bridges and the static POBQuestRuntime. The test registers seven quests, builds a
 * QuestBoardConfig with a main-quest chain, two daily slots and one standing slot, and lets
 * QuestBoardService fill them. It then completes quests by raising the single event each one waits
 * for, claims slots and main quests, and refreshes the lobby. To force the daily rollover it
 * backdates the board's saved refresh stamp and reloads. The registered configs are removed at the
 * end because the runtime outlives the test.
 */
using System;
using System.Linq;
using Cysharp.Threading.Tasks;
using DALROVO;
using TelnoLio.Quest;
using UnityEngine;
using Xunit;
using static Tests.DialogueTests;

namespace Tests
{
    // The lobby quest board: main quests, daily and standing commissions drawn from pools over the quest runtime.
    public class QuestBoardTests
    {
        /// <summary>
        /// Builds a quest whose only condition is one "Quest.Interacted" event aimed at its own id.
        /// The category and the next quest's id go in through the chained Set calls. With the
        /// default empty next, nothing follows the quest.
        /// </summary>
        private static POBQuestConfigSO Quest(string id, QuestCategory category, string next = "")
        {
            var config = Set(Set(ScriptableObject.CreateInstance<POBQuestConfigSO>(), "category", category), "nextQuestId", next);
            config.questId = id;
            config.Conditions.Add(new QuestCondition { EventName = "Quest.Interacted", TargetId = id, RequiredAmount = 1 });
            return config;
        }

        private static QuestPoolSO Pool(params POBQuestConfigSO[] quests) => Set(ScriptableObject.CreateInstance<QuestPoolSO>(), "entries",
            quests.Select(quest => Set(new QuestPoolEntry(), "quest", quest)).ToList());

        /// <summary>
        /// Drives the engine loop up to 20 ticks and stops as soon as the task has completed, so
        /// board work scheduled on the loop can finish inside a synchronous test. It then reads the
        /// task's result.
        /// </summary>
        private static T Await<T>(UniTask<T> task)
        {
            for (var i = 0; i < 20 && !task.GetAwaiter().IsCompleted; i++) EngineLoop.Tick();
            return task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Same loop as the generic overload, for tasks that return no value.
        /// </summary>
        private static void Await(UniTask task)
        {
            for (var i = 0; i < 20 && !task.GetAwaiter().IsCompleted; i++) EngineLoop.Tick();
            task.GetAwaiter().GetResult();
        }

        /// <summary>
        /// Raises the one event every quest built by Quest waits for, with amount 1, so a single
        /// call is enough to satisfy it.
        /// </summary>
        private static void Complete(string questId) => POBQuestRuntime.TryProcessConditionEvent("Quest.Interacted", questId, 1);

        [Fact]
        public void TheBoardFillsItsSlotsPaysClaimsRefillsStandingAndRefreshesDailies()
        {
            SaveTests.InFreshDataFolder(_ =>
            {
                // Indexes 0–1 are the main chain, 2–4 the dailies, and 5–6 the standing quests.
                var quests = new[]
                {
                    Quest("qb_main1", QuestCategory.Main, "qb_main2"), Quest("qb_main2", QuestCategory.Main),
                    Quest("qb_d1", QuestCategory.Daily), Quest("qb_d2", QuestCategory.Daily), Quest("qb_d3", QuestCategory.Daily),
                    Quest("qb_s1", QuestCategory.Standing), Quest("qb_s2", QuestCategory.Standing),
                };
                // The quest manager and its bridge are created and given a loop tick before any
                // config is registered.
                new GameObject("Quests").AddComponent<QuestManager>();
                new GameObject("QuestBridge").AddComponent<POBQuestBridge>();
                EngineLoop.Tick();
                POBQuestRuntime.RegisterConfigs(quests);
                try
                {
                    var config = ScriptableObject.CreateInstance<QuestBoardConfig>();
                    // Only qb_main1 starts the chain; qb_main2 is reached through its nextQuestId.
                    Set(config, "initialMainQuests", quests.Take(1).ToList());
                    Set(Set(config, "dailySlotCount", 2), "standingSlotCount", 1);
                    // The daily pool also lists qb_s1, a standing quest, yet the test below
                    // expects both daily slots to hold distinct qb_d ids. The standing pool holds
                    // two quests, so a claimed standing slot has another one to refill from.
                    Set(Set(config, "dailyPool", Pool(quests[2], quests[3], quests[4], quests[5])), "standingPool", Pool(quests[5], quests[6]));
                    config.InitializeCurrent();
                    var board = new GameObject("QuestBoard").AddComponent<QuestBoardService>();
                    new GameObject("QuestBoardBridge").AddComponent<QuestBoardBridge>();
                    EngineLoop.Tick();
                    // The first lobby refresh activates the initial main quest and fills both slot
                    // kinds.
                    Await(board.RefreshForLobbyAsync());

                    Assert.Equal(QuestState.Active, POBQuestRuntime.GetState("qb_main1"));
                    // Counting distinct ids that start with qb_d proves the two daily slots were
                    // filled with two different daily quests.
                    Assert.Equal(2, board.DailySlots.Select(slot => slot.QuestId).Distinct().Count(id => id.StartsWith("qb_d")));
                    var standing = Assert.Single(board.StandingSlots);
                    Assert.All(board.DailySlots.Concat(board.StandingSlots), slot => Assert.Equal(QuestBoardSlotState.Active, slot.State));
                    Assert.Equal(0, board.GetClaimableCount());

                    // Completed quests turn their slots claimable; a claimed standing slot is replaced at once.
                    Complete(standing.QuestId);
                    // The completed main quest counts as claimable too, so the count below is 2:
                    // the standing slot plus qb_main1.
                    Complete("qb_main1");
                    Assert.Equal(QuestBoardSlotState.Completed, standing.State);
                    Assert.Equal(2, board.GetClaimableCount());
                    Assert.True(Await(board.ClaimSlotAsync(standing)));
                    // A slot already claimed returns false on a second claim instead of paying
                    // again.
                    Assert.False(Await(board.ClaimSlotAsync(standing)));
                    Assert.Equal(QuestState.TheEnd, POBQuestRuntime.GetState(standing.QuestId));
                    var refill = Assert.Single(board.StandingSlots);
                    // The refill must be the other standing quest, not the one just claimed.
                    Assert.NotEqual(standing.QuestId, refill.QuestId);
                    Assert.Equal(QuestBoardSlotState.Active, refill.State);

                    // A claimed main quest hands on to the next one; an unfinished one can't be claimed.
                    Assert.True(Await(board.ClaimMainQuestAsync("qb_main1")));
                    Assert.Equal(QuestState.Active, POBQuestRuntime.GetState("qb_main2"));
                    // qb_main2 was only activated and never completed, so the claim is refused.
                    Assert.False(Await(board.ClaimMainQuestAsync("qb_main2")));

                    // Before the day is out a lobby visit keeps the dailies; after it, unclaimed ones are dropped
                    // and abandoned, the claimable one stays, and the board fills up again.
                    var (done, dropped) = (board.DailySlots[0], board.DailySlots[1]);
                    Complete(done.QuestId);
                    // A same-day refresh keeps the very same two slots in their order, including
                    // the unclaimed one.
                    Await(board.RefreshForLobbyAsync());
                    Assert.Equal(new[] { done, dropped }, board.DailySlots);
                    // Reads the board's saved state under the "QuestBoard" key. The null default
                    // means the refreshes above must already have saved it, or the next line would
                    // throw.
                    var saved = SaveUtilities.LoadPermKey<QuestBoardSaveData>("QuestBoard", null);
                    // Twenty-five hours back puts the last refresh more than a day in the past, so
                    // the next refresh is treated as a new day.
                    saved.LastDailyRefreshUtc = DateTime.UtcNow.AddHours(-25);
                    SaveUtilities.AddPermKey("QuestBoard", saved);
                    SaveUtilities.FlushDirtyOnly();
                    // Reloads the board so it picks up the backdated stamp that was just flushed.
                    board.LoadFromSave();
                    Await(board.RefreshForLobbyAsync());
                    Assert.Equal(2, board.DailySlots.Count);
                    // The completed but unclaimed daily survives the rollover and keeps its first
                    // position and its Completed state.
                    Assert.Equal(done.QuestId, board.DailySlots[0].QuestId);
                    Assert.Equal(QuestBoardSlotState.Completed, board.DailySlots[0].State);
                    Assert.Equal(QuestBoardSlotState.Active, board.DailySlots[1].State);
                    // A later assignment time shows the second slot is a fresh draw, not the
                    // dropped slot kept over.
                    Assert.True(board.DailySlots[1].AssignedUtc > dropped.AssignedUtc);

                    // A claimed daily keeps its slot until the next refresh: a lobby visit before then draws no extra daily.
                    Assert.True(Await(board.ClaimSlotAsync(board.DailySlots[0])));
                    Await(board.RefreshForLobbyAsync());
                    // The claimed daily still takes up a slot, so this refresh adds no third one.
                    Assert.Equal(2, board.DailySlots.Count);
                }
                finally
                {
                    // Removes all seven ids from the static runtime so later tests never meet
                    // these quests.
                    POBQuestRuntime.UnregisterConfigs(quests.Select(quest => quest.questId));
                }
            });
        }
    }
}
