/*
 * Builds a minimal battle scene from plain game objects and checks how the battle manager spawns
 * registered waves group by group and reports each finish. The scene manager's static room state
 * is written through reflection. Entity prefabs go into the addressable catalog under the names
 * that spawn points ask for. Spawning and timed endings are driven by ticking or running the
 * engine loop, and each test restores the static room state in Dispose.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DALROVO;
using DALROVO.CoreSystem;
using DALROVO.CoreSystem.StatsSystem;
using DALROVO.FSMSystem;
using UnityEngine;
using UnityEngine.AddressableAssets;
using TMPro;
using UnityEngine.UI;
using Xunit;
using static Tests.EntityTests;

namespace Tests
{
    public class BattleTests : IDisposable
    {
        /// <summary>
        /// xUnit disposes each test-class instance after its test, so every test ends with its room
        /// left and the scene manager's room fields cleared.
        /// </summary>
        public void Dispose()
        {
            Quit();
            Leave();
        }

        // The battle's scene: the entities' stats bar prefab, the battle manager, and a room that the scene manager holds.
        internal static BattleManager Arena(RoomType roomType, string roomName)
        {
            Scene();
            var bar = new GameObject("StatsBar");
            // The stats bar stays inactive until its gauges and mark are attached and wired, and
            // is switched on only after that.
            bar.SetActive(false);
            var bars = new GameObject("Bars", typeof(CanvasGroup));
            bars.transform.SetParent(bar.transform);
            foreach (var name in new[] { "Health", "Stamina" })
            {
                var gauge = new GameObject(name);
                gauge.transform.SetParent(bars.transform);
                // Set assigns each named field on the progress bar and returns the component, so
                // every gauge gets its own front and delay images.
                Set(gauge.AddComponent<POBProgressBar>(), ("frontBar", new GameObject("Front").AddComponent<Image>()), ("delayBar", new GameObject("Delay").AddComponent<Image>()));
            }
            new GameObject("Mark").transform.SetParent(bar.transform);
            bar.SetActive(true);
            // The prefab config is made current holding the bar as the entities' stats bar prefab.
            Set(ScriptableObject.CreateInstance<POBPrefabConfig>(), ("EntityStatsBar", bar)).InitializeCurrent();

            var room = new GameObject(roomName);
            // The room is created inactive and its RoomConfig, carrying the requested RoomType, is
            // set before the room is handed to the scene manager's fields.
            room.SetActive(false);
            Set(room.AddComponent<Room>(), ("RoomConfig", Set(ScriptableObject.CreateInstance<RoomConfig>(), ("RoomType", roomType))));
            InRoom(room.GetComponent<Room>(), roomName);
            RngUtility.InitScopedRng("seed", 1, roomName);   // as the scene manager seeds each room
            var manager = new GameObject("Battle").AddComponent<BattleManager>();
            ExitRoom();
            return manager;
        }

        // The room the scene manager has spawned, left as the test ends.
        private static void InRoom(Room room, string name)
        {
            // Both fields are static, so the target passed to SetValue is null.
            typeof(POBSceneManager).GetField("currentRoom", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, room);
            typeof(POBSceneManager).GetField("currentRoomName", BindingFlags.Static | BindingFlags.NonPublic).SetValue(null, name);
        }

        internal static void Leave()
        {
            ExitRoom();
            // The exit event is raised first, while the room fields still hold the room, and only
            // then are they cleared to null.
            InRoom(null, null);
        }

        // What POBSceneManager raises as the player leaves a room.
        private static void ExitRoom() =>
            ((Action)typeof(POBSceneManager).GetField(nameof(POBSceneManager.OnExitRoom), BindingFlags.Static | BindingFlags.NonPublic).GetValue(null))?.Invoke();

        // An entity prefab in the content catalog, the entity on its root.
        internal static T Prefab<T>(string name, params (StatType type, float value)[] baseStats) where T : EntityBase
        {
            var root = new GameObject(name);
            // The prefab root stays inactive, and Health 10 is put ahead of any base stats passed
            // in, so each prefab has at least that health.
            root.SetActive(false);
            Frame(root, baseStats.Prepend((StatType.Health, 10)).ToArray());
            // The catalog key is the same name that spawn points give in EntityNameAndWeight,
            // which is how a spawn finds this prefab.
            AddressableCatalog.Add(name, root);
            return Set(root.AddComponent<T>(), ("entityData", Set(ScriptableObject.CreateInstance<BaseEntityData>(), ("EntityName", name))));
        }

        // A group of spawn points under the wave's root, each naming the entity it spawns.
        internal static void Group(Transform wave, params string[] entities)
        {
            var group = new GameObject("Group").transform;
            group.SetParent(wave);
            foreach (var entity in entities)
            {
                var point = new GameObject("Point").AddComponent<EnemySpawnPoint>();
                point.transform.SetParent(group);
                // Every point offers one entity with weight 1, so the entity is fixed rather than
                // drawn.
                point.EntitiesToSpawn.Add(new EntityNameAndWeight(entity, 1));
            }
        }

        private static List<Core> Spawn(Transform wave, EntityType type = EntityType.Enemy, bool autoFinish = false)
        {
            var spawned = new List<Core>();
            var task = BattleManager.SpawnRegisteredEntities(wave, type, onSpawned: spawned.Add, autoFinishHostileEncounter: autoFinish);
            // The spawn task is awaited by ticking the engine loop up to ten frames; GetResult
            // then surfaces any exception the spawn threw.
            for (var i = 0; i < 10 && !task.GetAwaiter().IsCompleted; i++) EngineLoop.Tick();
            task.GetAwaiter().GetResult();
            EngineLoop.Tick();
            return spawned;
        }

        // The boss bar of the HUD.
        private static BossUI BossBar()
        {
            var ui = new GameObject("BossUI");
            ui.SetActive(false);
            var panel = new GameObject("Panel", typeof(RectTransform)).AddComponent<CanvasGroup>();
            var bar = Set(ui.AddComponent<BossUI>(), ("bossUI", panel), ("entityName", new GameObject("Name").AddComponent<TextMeshProUGUI>()));
            ui.SetActive(true);
            ScriptableObject.CreateInstance<TextConfig>().InitializeCurrent();
            return bar;
        }

        /// <summary>
        /// 1000 damage is far above the 10 health each prefab starts with, so one call kills.
        /// </summary>
        private static void Kill(Core core) => core.GetCoreComponent<Stats>().DecreaseCurrent(StatType.Health, 1000);

        [Fact]
        public void AWaveComesGroupByGroupAndABattleRoomEndsWhenTheLastIsKilled()
        {
            Arena(RoomType.Battle, "B1");
            Set(new GameObject("Timer").AddComponent<GameTimer>(), ("timerText", new GameObject("Time").AddComponent<TextMeshProUGUI>()));
            new GameObject("Effects").AddComponent<EffectManager>();
            var finished = new List<BattleFinishSignal>();
            Action<BattleFinishSignal> onFinish = finished.Add;
            BattleManager.OnBattleFinishDetailed += onFinish;
            try
            {
                Prefab<EntityBase>("Slime");
                var wave = new GameObject("Wave").transform;
                Group(wave, "Slime", "Slime");
                Group(wave, "Slime");
                BattleManager.RegisterSpawnPoints(wave);
                // The two groups hold 2 + 1 spawn points, so 3 entities wait to spawn.
                Assert.Equal(3, BattleManager.ToSpawnEntitiesCount);

                // One spawn call takes only the first group: 2 entities come, 1 stays counted as
                // waiting.
                var first = Spawn(wave);
                Assert.Equal(2, first.Count);
                Assert.Equal(1, BattleManager.ToSpawnEntitiesCount);
                Assert.Equal(2, CoreManager.CheckActiveEntities(wave));
                Assert.True(BattleManager.IsTrackedBlockingBattleEntity(first[0]));
                first.ForEach(Kill);
                Assert.Empty(finished);   // a group is still to come

                var second = Spawn(wave);
                Assert.Equal(0, BattleManager.ToSpawnEntitiesCount);
                // The second group's single entity is the last one, so its death finishes the
                // battle as a normal clear.
                Kill(second[0]);
                Assert.Equal(BattleFinishReason.NormalClear, Assert.Single(finished).Reason);
                // Once over, a forced end does nothing unless the finish was reset; it then clears the enemies left, not the allies.
                var (ally, straggler) = (Body("Ally", type: EntityType.Friendly), Body("Straggler"));
                // With the finish reset, this call raises no signal; the list still holds only the
                // normal clear.
                BattleManager.Instance.ForceEndBattle(resetBattleFinish: true);
                Assert.Single(finished);
                // The second call is what raises the Forced finish.
                BattleManager.Instance.ForceEndBattle();
                Assert.Equal(BattleFinishReason.Forced, finished[1].Reason);
                Assert.Equal((true, false), (ally.Root.activeSelf, straggler.Root.activeSelf));
            }
            finally
            {
                BattleManager.OnBattleFinishDetailed -= onFinish;
                AddressableCatalog.Remove("Slime");
            }
        }
    
        [Fact]
        public void TheFirstBossTakesTheBossBarAndABossKilledOutsideAnEncounterEndsTheFightAfterEightSeconds()
        {
            Arena(RoomType.Lab, "Lab");
            BossBar();
            var finished = new List<BattleFinishSignal>();
            Action<BattleFinishSignal> onFinish = finished.Add;
            BattleManager.OnBattleFinishDetailed += onFinish;
            try
            {
                Prefab<EntityBase>("Golem");
                var lair = new GameObject("Lair").transform;
                Group(lair, "Golem", "Golem");
                Group(lair, "Golem");
                BattleManager.RegisterSpawnPoints(lair);
                var bosses = Spawn(lair, EntityType.BossEnemy);
                // Of the two bosses from the first group, only the first gets the automatic HUD
                // mode; the second falls back to its own local stats bar.
                Assert.Equal((EntityHudMode.Auto, EntityHudMode.LocalStatsBar), (bosses[0].HudMode, bosses[1].HudMode));
                Assert.Equal(0, BattleManager.ToSpawnEntitiesCount);   // a boss wave takes the other groups along

                bosses.ForEach(Kill);
                // 7.5 simulated seconds after the kills, no finish is raised yet.
                EngineLoop.Run(7.5f);
                Assert.Empty(finished);
                // One more second brings the total to 8.5, past the eight-second mark, and the
                // fight ends as Forced.
                EngineLoop.Run(1f);
                Assert.Equal(BattleFinishReason.Forced, Assert.Single(finished).Reason);
            }
            finally
            {
                BattleManager.OnBattleFinishDetailed -= onFinish;
                AddressableCatalog.Remove("Golem");
            }
        }
    }
}
