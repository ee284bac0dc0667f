/*
 * Runs further console commands through Start.Program.Execute and checks what they print or
 * change. The commands cover NPC relationships, quest flow, the pickup registry, config lookups,
 * achievements, leaderboards and memory snapshots. Isolation comes from InFreshDataFolder, which
 * DialogueTests provides through a static import. Reflection reaches private or static state such
 * as config singletons and the achievement list. Static or global state is reset or restored in
 * finally blocks.
 */
using System;
using System.IO;
using System.Linq;
using DALROVO;
using TelnoLio.Achievement;
using TelnoLio.Core;
using TelnoLio.Quest;
using UnityEngine;
using Xunit;
using static Tests.DialogueTests;

namespace Tests
{
    // The console commands of part 010 that the first commit left unregistered, typed as the start does.
    public class ConsoleRegistrationTests
    {
        // Runs typed lines as the start does; returns what the game printed, warnings included.
        private static string Run(params string[] lines)
        {
            // Uses the same redirect-and-restore as ConsoleCommandTests.Capture, sending output
            // and error into one writer and restoring both in finally.
            var output = new StringWriter();
            var (previousOut, previousError) = (Console.Out, Console.Error);
            Console.SetOut(output);
            Console.SetError(output);
            try
            {
                foreach (var line in lines) Start.Program.Execute(line);
            }
            finally
            {
                Console.SetOut(previousOut);
                Console.SetError(previousError);
            }
            return output.ToString();
        }

        [Fact]
        public void AddRelationshipChangesTheNpcsAffection()
        {
            InFreshDataFolder(() =>
            {
                var npcs = new GameObject("NPCs").AddComponent<NPCManager>();
                // The quoted name is one argument. A result of +7 then −10 giving −3 shows the
                // changes add up from a fresh start of 0.
                Run("AddRelationship \"Mira Vale\" 7", "AddRelationship \"Mira Vale\" -10");
                Assert.Equal(-3, npcs.NPCRelationship["Mira Vale"]);
            });
        }

        [Fact]
        public void QuestCommandsAcceptAdvanceSubmitAndResetAQuest()
        {
            EngineLoop.Reset();
            Start.Program.Boot();
            // The boot empties the signal hub but not the quest adapter's flag: let go of it, so the
            // quest manager subscribes it afresh.
            typeof(Player).Assembly.GetType("DALROVO.POBObjectiveQuestAdapter").GetMethod("Dispose").Invoke(null, null);
            new GameObject("Quests").AddComponent<QuestManager>();
            var config = ScriptableObject.CreateInstance<POBQuestConfigSO>();
            (config.questId, config.lifecycle) = ("reg_hunt", QuestLifecycle.None);
            // The quest completes after three Slime kills reported through the Quest.EntityKilled
            // event.
            config.Conditions.Add(new QuestCondition { EventName = "Quest.EntityKilled", TargetId = "Slime", RequiredAmount = 3 });
            POBQuestRuntime.RegisterConfigs(new[] { config });
            try
            {
                Run("AcceptQuestCommand reg_hunt");
                // The state change shows only after the engine loop runs, so each check follows a
                // short run.
                EngineLoop.Run(0.2f);
                Assert.Equal(QuestState.Active, POBQuestRuntime.GetState("reg_hunt"));

                Assert.Contains("[Quest] Event Quest.EntityKilled: Slime +1 => True", Run("SimulateQuestEvent Quest.EntityKilled Slime 1"));
                // A zero amount is refused and adds no progress.
                Assert.Contains("[Quest] Amount must be greater than 0.", Run("SimulateQuestKill Slime 0"));
                Run("PrintQuestStatus reg_hunt");
                EngineLoop.Run(0.2f);
                // One simulated kill so far, so progress reads 1/3.
                Assert.Equal("1/3", POBQuestRuntime.GetQuestSnapshots(POBQuestSnapshotFilter.Active).Single().Objectives.Single().ProgressText);

                // Two more kills reach 3/3, which lets the submit succeed.
                Run("SimulateQuestKill Slime 2", "SubmitQuestCommand reg_hunt");
                EngineLoop.Run(0.2f);
                Assert.Equal(QuestState.Submitted, POBQuestRuntime.GetState("reg_hunt"));

                Assert.Contains("[Quest] Runtime quest state reset.", Run("ResetQuestRuntime"));
                Assert.NotEqual(QuestState.Submitted, POBQuestRuntime.GetState("reg_hunt"));
            }
            finally
            {
                // Unregistering in finally keeps reg_hunt from leaking into other quest tests.
                POBQuestRuntime.UnregisterConfigs(new[] { "reg_hunt" });
                EngineLoop.Reset();
            }
        }

        [Fact]
        public void PickupDebugReportsStatsListsActiveEntriesAndClears()
        {
            Start.Program.Boot();
            // Enabled is saved and restored, because the registry only records while it is on.
            bool enabled = PickupSpawnRegistry.Enabled;
            PickupSpawnRegistry.Enabled = true;
            PickupSpawnRegistry.Clear();
            try
            {
                // As the pool spawns and takes back items.
                var coin = new GameObject("Coin(Clone)");
                PickupSpawnRegistry.RecordSpawn(coin, new GameObject("Coin"), Vector3.zero, PoolType.Item);
                PickupSpawnRegistry.RecordSpawn(new GameObject("Heart(Clone)"), new GameObject("Heart"), Vector3.zero, PoolType.Item);
                // The coin is returned, so stats read Total=2, Active=1, Returned=1.
                PickupSpawnRegistry.RecordReturn(coin);

                Assert.Contains("[PickupRegistry] Total=2, Active=1, Returned=1, Interacted=0", Run("PickupDebug"));
                string list = Run("PickupDebug list");
                // The list shows only active entries, and Heart keeps its spawn number #2.
                Assert.Contains("#2 Heart ", list);
                Assert.DoesNotContain("Coin", list);
                // The coin filter finds nothing among active entries, while dump still includes
                // the returned coin as entry 1.
                Assert.Contains("[PickupRegistry] No active pickup entries.", Run("PickupDebug list coin"));
                Assert.Contains("1|Returned|Coin|", Run("PickupDebug dump coin"));

                Run("PickupDebug clear");
                // After clear, the stats report that nothing is recorded.
                Assert.Contains("[PickupRegistry] No pickup stats.", Run("PickupDebug stats"));
            }
            finally
            {
                PickupSpawnRegistry.Clear();
                PickupSpawnRegistry.Enabled = enabled;
            }
        }

        [Fact]
        public void ConfigListsAndFindsRelicIds()
        {
            Start.Program.Boot();
            var current = typeof(ConfigInitSingleton<RelicConfig>).GetProperty("Current");
            var previous = current.GetValue(null);
            var config = ScriptableObject.CreateInstance<RelicConfig>();
            foreach (var id in new[] { "R_Fang", "R_Idol", "R_Fan" })
            {
                var relic = ScriptableObject.CreateInstance<RelicDataSO>();
                // The asset name differs from the id, so the find output shows which object was
                // matched.
                relic.name = id + "_asset";
                config.RelicData[id] = relic;
            }
            config.InitializeCurrent();
            try
            {
                // The filter fa matches R_Fan and R_Fang but not R_Idol, and they are listed in
                // sorted order. Carriage returns are stripped so the newline check holds on any
                // platform.
                Assert.Contains("[ConfigList] relic (2)\nR_Fan\nR_Fang", Run("Config list relic fa").Replace("\r", ""));
                Assert.Contains("[ConfigFind] relic R_Idol: R_Idol_asset", Run("Config find relic R_Idol"));
                // Lowercase r_idol is not found, so ids match case-sensitively.
                Assert.Contains("[ConfigFind] relic 'r_idol' not found.", Run("Config find relic r_idol"));
                Assert.Contains("[ConfigFind] Missing config id.", Run("Config find relic"));
            }
            finally
            {
                current.SetValue(null, previous);
            }
        }

        [Fact]
        public void UnlockAchievementGoesThroughTheAchievementSystemAndSteamCommandsNeedSteam()
        {
            EngineLoop.Reset();
            Start.Program.Boot();
            var achievement = ScriptableObject.CreateInstance<AchievementSO>();
            // Gives the achievement its id and one condition by overwriting it from JSON.
            JsonUtility.FromJsonOverwrite("{\"achievementId\":\"ACH_COINZERO\",\"conditions\":[{\"EventName\":\"POB.Achieve\"}]}", achievement);
            var manager = new GameObject("Achievements").AddComponent<AchievementManager>();
            // The manager's private achievements list is reached by reflection so the new
            // achievement can be added to it.
            var list = (System.Collections.Generic.List<AchievementSO>)typeof(AchievementManager)
                .GetField("achievements", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(manager);
            list.Add(achievement);
            try
            {
                // A startup without mods, as the workshop runtime completes it.
                WorkshopSessionIntegrity.BeginStartup();
                WorkshopSessionIntegrity.CompleteStartup();
                Run("UnlockAchievement ACH_COINZERO");
                // The unlock goes through the manager, which then reports the achievement as
                // Unlocked.
                Assert.Equal(AchievementState.Unlocked, manager.GetState("ACH_COINZERO"));
                // An id the manager does not hold makes the trigger fail, and the failure is
                // printed.
                Assert.Contains("ZE achievement trigger failed for 'ACH_WEAPON_1'", Run("UnlockAchievement ACH_WEAPON_1"));

                // The leaderboard commands ask for Steam's leaderboards, which are not running here.
                Assert.Contains("Steam leaderboards are not available.", Run("LeaderboardAudit"));
            }
            finally
            {
                EngineLoop.Reset();
            }
        }

        [Fact]
        public void TakeMemorySnapshotLogsTheReportAndSavesItToAFile()
        {
            InFreshDataFolder(() =>
            {
                string logged = Run("TakeMemorySnapshot 2").Replace("\r", "");
                // Exactly one snapshot file must exist in the fresh persistent data folder.
                string report = File.ReadAllText(Directory.GetFiles(Application.persistentDataPath, "MemorySnapshot_*.txt").Single()).Replace("\r", "");
                Assert.StartsWith("=== Memory Snapshot (", report);
                Assert.EndsWith("=== End Snapshot ===\n", report);
                // The logged output must contain the whole saved report, with carriage returns
                // stripped from both.
                Assert.Contains(report, logged);
            });
        }
    }
}
