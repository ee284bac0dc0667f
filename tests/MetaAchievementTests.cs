/*
 * Drives POBAchievements through unlocks, counters, persistence and the Steam sink, with an
 * AchievementManager whose list is filled by reflection from POBAchievementCatalog. Each test
 * resets the engine loop and boots the program first. It then runs WorkshopSessionIntegrity's
 * begin and complete startup, because outcomes only count once that check has finished. Unlocks
 * are seen through the Achievement.Unlocked event or through the manager's state and progress.
 * Every finally block resets and boots again so that no session or achievement state carries over
 * to the next test.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DALROVO;
using DALROVO.Platform.Steam;
using TelnoLio.Achievement;
using TelnoLio.Core;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The game's achievement entry (POBAchievements) over its catalog, as the generated assets hold it.
    public class MetaAchievementTests
    {
        // The manager as a scene holds it: one achievement per catalog definition.
        private static AchievementManager CatalogManager()
        {
            var manager = new GameObject("Achievements").AddComponent<AchievementManager>();
            // The private achievements list is changed in place, so the manager holds every
            // catalog definition without a scene asset.
            var list = (List<AchievementSO>)typeof(AchievementManager).GetField("achievements", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(manager);
            foreach (var definition in POBAchievementCatalog.Definitions)
            {
                var achievement = ScriptableObject.CreateInstance<AchievementSO>();
                // JsonUtility overwrites the serialised fields the way an asset holds them: the
                // achievement id and a single condition with the definition's event name and
                // target count.
                JsonUtility.FromJsonOverwrite($"{{\"achievementId\":\"{definition.Id}\",\"conditions\":[{{\"EventName\":\"{definition.EventId}\",\"TargetCount\":{definition.TargetCount}}}]}}", achievement);
                list.Add(achievement);
            }
            return manager;
        }

        [Fact]
        public void GameOutcomesUnlockTheirCatalogAchievementsOnlyInAnOfficialSession()
        {
            EngineLoop.Reset();
            Start.Program.Boot();
            var manager = CatalogManager();
            var list = manager.GetAllAchievements();
            var unlocked = new List<string>();
            // The delegate is kept in a variable so that the same instance can be unsubscribed in
            // finally.
            System.Action<string> onUnlock = unlocked.Add;
            EventManager.Subscribe("Achievement.Unlocked", onUnlock);
            try
            {
                // Nothing counts before the session's mod check has finished.
                POBAchievements.RecordBossKilled("Formal_Lin_Boss");
                // With no mod marked between begin and complete, the session counts as official.
                // The boss is recorded three times, but only one ACH_LIN_BOSS appears in the
                // expected list.
                WorkshopSessionIntegrity.BeginStartup();
                WorkshopSessionIntegrity.CompleteStartup();
                POBAchievements.RecordBossKilled("formal_lin_boss");
                POBAchievements.RecordBossKilled("Formal_Lin_Boss");
                // This clear yields ACH_PB_2, ACH_EXTRA_1 and ACH_EXTRA_2, in that order.
                POBAchievements.RecordDifficultyClear(DifficultyType.PureBlood2, 26);
                POBAchievements.RecordDifficultyClear(DifficultyType.Normal, 50);
                POBAchievements.RecordTowerClear(10);
                // Entering the cat bar raises two unlocks, ACH_ENTER_BAR and ACH_UNLOCK_CATBAR.
                POBAchievements.RecordRoomEntered(RoomType.CatBarRoom);
                POBAchievements.RecordRoundCoinZero(new Dictionary<ResourceType, int> { [ResourceType.Coin] = 3 });
                POBAchievements.RecordRoundCoinZero(new Dictionary<ResourceType, int> { [ResourceType.Scrap] = 3 });
                POBAchievements.Unlock(SpecialAchievementType.ClassSecondForm);
                // The expected list fixes both which achievements unlock and their order: eleven
                // events, one per unlock.
                Assert.Equal(new[]
                {
                    "ACH_LIN_BOSS", "ACH_PB_2", "ACH_EXTRA_1", "ACH_EXTRA_2", "ACH_NORMAL_CLEAR", "ACH_TOWER_CLEAR", "ACH_TOWER_10",
                    "ACH_ENTER_BAR", "ACH_UNLOCK_CATBAR", "ACH_COINZERO", "ACH_CLASS_TIER2",
                }, unlocked);

                // The weapon collection is topped up to the count held, never past it nor back.
                Assert.True(POBAchievements.AddCounter(POBAchievementCatalog.CollectionWeaponEvent, 20));
                // Adding zero returns false because no step is taken.
                Assert.False(POBAchievements.AddCounter(POBAchievementCatalog.CollectionWeaponEvent, 0));
                // Syncing raises the count from 20 to 45. The later call with 30 still returns
                // true, yet progress stays at 0.9, matching the 45.
                Assert.True(POBAchievements.SyncWeaponCollectionCount(45));
                Assert.True(POBAchievements.SyncWeaponCollectionCount(30));
                Assert.Equal(0.9f, manager.GetProgress(list.Single(a => a.AchievementId == "ACH_WEAPON_1")), 4);

                // A session with a mod active awards nothing.
                WorkshopSessionIntegrity.BeginStartup();
                // Marking an active mod during startup makes the session unofficial, so TryUnlock
                // fails and the count stays at the earlier eleven.
                WorkshopSessionIntegrity.MarkActiveMod("local", "skins", "1", "abc");
                WorkshopSessionIntegrity.CompleteStartup();
                Assert.False(POBAchievements.TryUnlock(SpecialAchievementType.OnePunch));
                Assert.Equal(11, unlocked.Count);
            }
            finally
            {
                EventManager.Unsubscribe("Achievement.Unlocked", onUnlock);
                // Resetting and booting again gives the next test a fresh program instead of this
                // session's state.
                EngineLoop.Reset();
                Start.Program.Boot();
            }
        }

        [Fact]
        public void AnUnlockAndACounterStepSurviveARestartOnTheSameDataFolder()
        {
            // Each run gets its own data folder, so slot files from other tests cannot be read
            // here.
            SaveTests.InFreshDataFolder(folder =>
            {
                CatalogManager();
                // The tick lets the new manager start before the session is opened.
                EngineLoop.Tick();
                WorkshopSessionIntegrity.BeginStartup();
                WorkshopSessionIntegrity.CompleteStartup();
                Assert.True(POBAchievements.TriggerCanonical("ACH_YING"));
                // The game is saved at this point, so the counter step after it tests a flush that
                // is not the game's own save.
                Start.Program.Execute("pob-save-game");
                // A step after the game's save is in the save layer at once: the next flush of any system keeps it.
                Assert.True(POBAchievements.AddCounter(POBAchievementCatalog.CollectionRelicEvent, 1));
                SaveUtilities.FlushDirtyOnly();

                // A restart drops every object and the save layer's cache; the new manager reads the slot file as it starts.
                EngineLoop.Reset();
                Start.Program.Boot();
                var manager = CatalogManager();
                // The tick lets the rebuilt manager start and load the slot file before its state
                // is read.
                EngineLoop.Tick();
                Assert.Equal(AchievementState.Unlocked, manager.GetState("ACH_YING"));
                // One relic step reads as 1/20 = 0.05 progress on ACH_RELIC_1.
                Assert.Equal(1f / 20f, manager.GetProgress(manager.GetAllAchievements().Single(a => a.AchievementId == "ACH_RELIC_1")), 4);
            });
        }

        [Fact]
        public void AnUnlockReachesTheSteamSinksQueueWhileSteamIsNotRunning()
        {
            EngineLoop.Reset();
            Start.Program.Boot();
            // As the loading screen does once the start panel is open.
            PlatformServiceFactory.Instance.Initialize();
            // The sink and its pending set are both private fields reached by reflection. The set
            // is cleared so that only this test's unlock is in it.
            var sink = (SteamAchievementSink)typeof(SteamPlatformService).GetField("achievementSink", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(PlatformServiceFactory.Instance);
            var queue = (HashSet<string>)typeof(SteamAchievementSink).GetField("_pendingUnlocks", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(sink);
            queue.Clear();
            CatalogManager();
            try
            {
                WorkshopSessionIntegrity.BeginStartup();
                WorkshopSessionIntegrity.CompleteStartup();
                Assert.True(POBAchievements.TriggerCanonical("ACH_YING"));
                // Steam is not running, so the sink is not ready and the unlock waits in the
                // pending set under its id.
                Assert.False(sink.IsReady);
                Assert.Equal(new[] { "ACH_YING" }, queue);
            }
            finally
            {
                EngineLoop.Reset();
                Start.Program.Boot();
            }
        }
    }
}
