/*
 * Checks the achievement manager's event handling. Counted events push condition progress up to
 * their targets, and a direct event unlocks only the achievement whose id it names. Each unlock is
 * announced once on the static event manager, and the save data exports both states and counts.
 */
using System.Collections.Generic;
using TelnoLio.Achievement;
using TelnoLio.Core;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The calls POBAchievements makes: TriggerEvent("POB.Achieve", id) and TriggerEvent(counter, delta).
    public class AchievementTests
    {
        /// <summary>
        /// The achievement is built by overwriting a fresh asset from JSON, so fields the JSON
        /// leaves out keep their defaults.
        /// </summary>
        private static AchievementSO Achievement(string json)
        {
            var achievement = ScriptableObject.CreateInstance<AchievementSO>();
            JsonUtility.FromJsonOverwrite(json, achievement);
            return achievement;
        }

        [Fact]
        public void CountersAndDirectEventsAdvanceProgressUntilTheAchievementUnlocksOnce()
        {
            EngineLoop.Reset();
            var slayer = Achievement("{\"achievementId\":\"slayer\",\"conditions\":[{\"EventName\":\"Kills\",\"TargetCount\":10},{\"EventName\":\"Wins\",\"TargetCount\":2}]}");
            var secret = Achievement("{\"achievementId\":\"secret\",\"conditions\":[{\"EventName\":\"POB.Achieve\"}]}");
            var manager = new GameObject("Achievements").AddComponent<AchievementManager>();
            // The list is taken from the manager's non-public field and filled in place, so the
            // manager sees the two achievements without any public add call.
            var list = (List<AchievementSO>)typeof(AchievementManager).GetField("achievements", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(manager);
            list.Add(slayer);
            list.Add(secret);
            var unlocked = new List<string>();
            System.Action<string> onUnlock = unlocked.Add;
            EventManager.Subscribe("Achievement.Unlocked", onUnlock);
            try
            {
                manager.TriggerEvent("Kills", 4);
                manager.TriggerEvent("Kills", 0);
                // The expected value treats progress as counts, each capped at its TargetCount,
                // summed over the summed targets: 4 of 10 kills plus 0 of 2 wins gives 4/12, and a
                // delta of 0 adds nothing.
                Assert.Equal(4f / 12f, manager.GetProgress(slayer), 4);
                manager.TriggerEvent("Kills", 30);
                manager.TriggerEvent("Wins", 1);
                // After 30 more kills the kill count is capped at 10, so 10 kills plus 1 win gives
                // 11/12.
                Assert.Equal(11f / 12f, manager.GetProgress(slayer), 4);
                Assert.Equal(AchievementState.Locked, manager.GetState(slayer));
                manager.TriggerEvent("Wins", 1);
                // This third win comes after the unlock; the single "slayer" entry asserted below
                // shows it raises no second unlock.
                manager.TriggerEvent("Wins", 1);
                Assert.Equal(AchievementState.Unlocked, manager.GetState("slayer"));
                Assert.Equal(1f, manager.GetProgress(slayer));

                // A direct event names an achievement by id, so "other" leaves "secret" locked.
                manager.TriggerEvent("POB.Achieve", "other");
                Assert.Equal(AchievementState.Locked, manager.GetState(secret));
                manager.TriggerEvent("POB.Achieve", "secret");
                Assert.Equal(new[] { "slayer", "secret" }, unlocked);

                var save = manager.ExportSaveData();
                Assert.Equal(AchievementState.Unlocked, save.States["secret"]);
                // The saved kill count is the capped 10, not the 34 kills sent.
                Assert.Equal(10, save.ProgressData["slayer"].ConditionProgress[0]);
            }
            finally
            {
                // Unsubscribing in finally keeps a failed assertion from leaving a handler on the
                // static event manager for later tests.
                EventManager.Unsubscribe("Achievement.Unlocked", onUnlock);
            }
        }
    }
}
