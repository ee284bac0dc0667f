/*
 * Checks GameProgressManager's unlock rules and its save round trip, then the endless cycle
 * tracker. Manager() gives each test a fresh data folder, a reset loop and one ticked manager.
 * Enter invokes the delegate behind POBSceneManager.OnBeforeEnterRoom directly. Unlocked asks
 * CheckProgress about a ProgressInfo built from a level, a room count and a room name. The endless
 * test boots the program first and restores the run mode, the tracker and the EndlessConfig
 * singleton in finally.
 */
using System;
using System.IO;
using System.Reflection;
using DALROVO;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class WorldProgressTests
    {
        private static GameProgressManager Manager()
        {
            Environment.SetEnvironmentVariable("GAME_DATA_PATH", Path.Combine(Path.GetTempPath(), "tworld-" + Guid.NewGuid().ToString("N")));
            EngineLoop.Reset();
            var manager = new GameObject("Progress").AddComponent<GameProgressManager>();
            EngineLoop.Tick();
            return manager;
        }

        // What POBSceneManager raises as the player enters a room.
        private static void Enter(LevelType level, RoomType type, int totalRooms, string room)
        {
            // Reads the non-public static field behind OnBeforeEnterRoom and invokes it, so every
            // subscribed handler, the manager's among them, sees the entry.
            var enter = (Action<LevelType, RoomConfig, int, string>)typeof(POBSceneManager)
                .GetField(nameof(POBSceneManager.OnBeforeEnterRoom), BindingFlags.Static | BindingFlags.NonPublic).GetValue(null);
            enter(level, WorldBlueprintTests.Set(ScriptableObject.CreateInstance<RoomConfig>(), "RoomType", type), totalRooms, room);
        }

        private static bool Unlocked(LevelType level, int rooms, string room) => GameProgressManager.CheckProgress(
            WorldBlueprintTests.Set(WorldBlueprintTests.Set(WorldBlueprintTests.Set(new ProgressInfo(), "UnlockLevel", level), "UnlockRoomCount", rooms), "UnlockRoomName", room));

        [Fact]
        public void EnteringRoomsUnlocksWhatTheReachedLevelRoomCountAndRoomAllow()
        {
            Manager();
            Enter(LevelType.Level_1, RoomType.Battle, 3, "B1");
            Enter(LevelType.Level_2, RoomType.Battle, 7, "C1");
            Enter(LevelType.BaseShip, RoomType.BaseShip, 0, "Ship");

            // The base ship entered last does not lower the highest level from Level_2.
            Assert.Equal(LevelType.Level_2, GameProgressManager.SaveData.HighestLevelType);
            // Level 2, seven rooms and room B1 were all reached; B1 passes even though it was
            // entered in Level_1.
            Assert.True(Unlocked(LevelType.Level_2, 7, "B1"));
            Assert.True(Unlocked(LevelType.Level_1, 0, null));
            // Level 3 was never reached, eight rooms exceeds the seven of Level 2, and C2 was
            // never entered.
            Assert.False(Unlocked(LevelType.Level_3, 0, null));
            Assert.False(Unlocked(LevelType.Level_1, 8, null));
            Assert.False(Unlocked(LevelType.Level_1, 0, "C2"));

            // The progress goes through the slot's save and comes back.
            SaveUtilities.SaveGameAndFlush();
            LoadGameEvent.Trigger();
            // C1 from the earlier entry survives the reload.
            Assert.True(Unlocked(LevelType.Level_2, 7, "C1"));
        }

        [Fact]
        public void FinishingAnEndlessCycleAdvancesTheCountAndFreesTheCyclesDoors()
        {
            // Boots the program before the manager is created.
            Start.Program.Boot();
            Manager();
            var endless = ScriptableObject.CreateInstance<EndlessConfig>();
            endless.InitializeCurrent();
            POBSceneManager.CurrentRunMode = GameRunMode.Endless;
            try
            {
                EndlessCycleTracker.SetCycle(0);
                GameProgressManager.MarkDoorUsedForCurrentCycle("DoorA");
                Assert.True(GameProgressManager.IsDoorUsedForCurrentCycle("DoorA"));
                // Door names match whole: "Door" is not marked even though "DoorA" is.
                Assert.False(GameProgressManager.IsDoorUsedForCurrentCycle("Door"));

                // Completing cycle 1 sets the count to 1 and clears the doors marked in the cycle
                // before.
                BaseEvent<EndlessCycleCompletedEvent, int>.Trigger(1);
                Assert.Equal(1, EndlessCycleTracker.CycleCount);
                Assert.False(GameProgressManager.IsDoorUsedForCurrentCycle("DoorA"));

                // Bosses come extra by one a cycle (at most 3); extra spawns grow from 10% by 5% a cycle up to 50%.
                Assert.Equal(1, EndlessCycleTracker.GetExtraBossCount());
                // At cycle 1 the chance is 0.10 + 0.05 = 0.15, compared to four decimal places.
                Assert.Equal(0.15f, EndlessCycleTracker.GetExtraSpawnChance(), 4);
                // At cycle 20 the boss count is capped at 3, and 0.10 + 20 × 0.05 = 1.10 is capped
                // at 0.5.
                EndlessCycleTracker.SetCycle(20);
                Assert.Equal((3, 0.5f), (EndlessCycleTracker.GetExtraBossCount(), EndlessCycleTracker.GetExtraSpawnChance()));
                // Outside endless mode both values are zero whatever the cycle.
                POBSceneManager.CurrentRunMode = GameRunMode.Basic;
                Assert.Equal((0, 0f), (EndlessCycleTracker.GetExtraBossCount(), EndlessCycleTracker.GetExtraSpawnChance()));
            }
            finally
            {
                POBSceneManager.CurrentRunMode = GameRunMode.None;
                EndlessCycleTracker.Reset();
                typeof(ConfigInitSingleton<EndlessConfig>).GetProperty("Current").SetValue(null, null);
            }
        }
    }
}
