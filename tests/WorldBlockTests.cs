using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DALROVO;
using DALROVO.AbilitySystem.EffectComponents;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.FSMSystem;
using DALROVO.Item;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using static Tests.PlayerTests;
using static Tests.WorldBlueprintTests;

namespace Tests
{
    public class WorldBlockTests
    {
        private static TransitionRoomSpecialEntry Entry(string id, float weight, TransitionRoomSpecialCondition condition, int coinPrice)
        {
            var entry = Set(Set(Set(new TransitionRoomSpecialEntry(), "Id", id), "Weight", weight), "Conditions", new List<TransitionRoomSpecialCondition> { condition });
            return Set(entry, "BasePriceOverride", new List<TransitionRoomSpecialResourcePrice> { Set(Set(new TransitionRoomSpecialResourcePrice(), "ResourceType", ResourceType.Coin), "Amount", coinPrice) });
        }

        private static string Roll(float chance, IReadOnlyList<TransitionRoomSpecialEntry> entries, float health, int coins, int seed, int points = 3)
        {
            var player = new TransitionRoomSpecialPlayerSnapshot(health, new Dictionary<ResourceType, int> { [ResourceType.Coin] = coins }, 0, 0, 0, health * 100, 100);
            var result = TransitionRoomSpecialResolver.Roll(chance, entries, player, points, new System.Random(seed));
            return result.ShouldSpawn ? result.Entry.Id + "@" + result.SpawnPointIndex : "none";
        }

        // A room prefab in the content catalog entered as the scene manager enters one: spawned from the catalog
        // through the room cache, woken, then its blocks initialised.
        private static Room Enter(GameObject prefab)
        {
            var key = prefab.name + Guid.NewGuid().ToString("N");   // the room cache keeps what it loaded by key
            AddressableCatalog.Add(key, prefab);
            var task = RoomUtility.SpawnRoomAsync(key, Vector3.zero, PoolType.Room);
            for (var i = 0; i < 10 && !task.GetAwaiter().IsCompleted; i++) EngineLoop.Tick();
            var room = task.GetAwaiter().GetResult();
            AddressableCatalog.Remove(key);
            room.gameObject.SetActive(true);
            ((Action)typeof(POBSceneManager).GetField(nameof(POBSceneManager.OnInitRoom), BindingFlags.Static | BindingFlags.NonPublic).GetValue(null))?.Invoke();
            return room;
        }

        // A room holding one block between selector pickups (a sprite each), the pickups' configs and their material.
        private static (GameObject prefab, T block) RoomWith<T>(string name, params string[] selectors) where T : BlockBase
        {
            EntityTests.Scene();
            PlayerJobsTests.Stands();
            EntityTests.Set(ConfigInitSingleton<POBPrefabConfig>.Current, ("GenericMaterial", new Material(Shader.Find("Sprites/Pickup"))));
            ScriptableObject.CreateInstance<TextConfig>().InitializeCurrent();
            var prefab = new GameObject(name);
            prefab.SetActive(false);
            prefab.AddComponent<Room>();
            var block = Child<T>(prefab.transform, "Block");
            EntityTests.Set(block, ("BlockBattles", new List<BlockBattle>()), ("musicReference", new AudioReference()),
                ("selectors", selectors.Select(lane => { var pickup = Child<SelectorPickup>(block, lane); Child<SpriteRenderer>(pickup, "Sprite"); return pickup; }).ToArray()));
            return (prefab, block);
        }

        [Fact]
        public void RoomsEnteredFromTheirPrefabOfferTheirSelectorsAndTheLabRollsTheRoomsOwnGroups()
        {
            static BoxCollider2D Player() => new GameObject("Player").AddComponent<BoxCollider2D>();
            var (race, horses) = RoomWith<HorseRaceBlock>("HorseRace", "Lane1", "Lane2");
            var icons = Enumerable.Range(0, 2).Select(_ => Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero)).ToArray();
            EntityTests.Set(horses, ("horseGroups", icons.Select((icon, i) => new HorseGroup { Icon = icon, HorseName = "Horse" + i }).ToList()),
                ("worldStart", Child<Transform>(horses, "Start")), ("worldFinish", Child<Transform>(horses, "Finish")));
            try
            {
                var room = Enter(race);
                room.GetComponentInChildren<HorseRaceBlock>().SendMessage("OnTriggerEnter2D", Player());
                var offered = room.GetComponentsInChildren<SelectorPickup>();
                Assert.All(offered, selector => Assert.True(selector.GetComponent<BoxCollider2D>().enabled));
                Assert.Equal(icons.ToHashSet(), offered.Select(selector => selector.GetComponentInChildren<SpriteRenderer>().sprite).ToHashSet());

                // The lab's groups (each with a spawn point) are rolled onto its selectors: the room's own, not the prefab's.
                var (lab, block) = RoomWith<LabBlock>("Lab", "Left", "Right");
                LabGroup Wave(string name)
                {
                    var wave = Child<Transform>(block, name);
                    Child<EnemySpawnPoint>(Child<Transform>(wave, "Group"), "Point").EntitiesToSpawn.Add(new EntityNameAndWeight("Slime", 1));
                    return EntityTests.Set(new LabGroup(), ("EnemeyGroup", wave), ("EndTotalRoomCount", 99f), ("Weight", 1));
                }
                EntityTests.Set(block, ("groups", new List<LabGroup> { Wave("Wave1"), Wave("Wave2") }), ("positions", new[] { Vector2.left, Vector2.right }));
                room = Enter(lab);
                room.GetComponentInChildren<LabBlock>().SendMessage("OnTriggerEnter2D", Player());
                foreach (var wave in new[] { "Block/Wave1", "Block/Wave2" })
                    Assert.Equal((true, false), (BattleManager.TryGetFirstRegisteredSpawnPosition(room.transform.Find(wave), out _),
                        BattleManager.TryGetFirstRegisteredSpawnPosition(lab.transform.Find(wave), out _)));
            }
            finally
            {
                foreach (var config in new[] { typeof(PickupConfig), typeof(POBPrefabConfig), typeof(EffectsConfig), typeof(TextConfig) })
                    typeof(ConfigInitSingleton<>).MakeGenericType(config).GetProperty("Current").SetValue(null, null);
                EngineLoop.Reset();
            }
        }

        [Fact]
        public void ATransitionRoomRollsOnlyWhatThePlayersStateAndPurseAllowAndRepeatsForASeed()
        {
            var lowHealth = Set(Set(new TransitionRoomSpecialCondition(), "Type", TransitionRoomSpecialConditionType.HpPercentLessOrEqual), "PercentValue", 0.5f);
            var always = new TransitionRoomSpecialCondition();
            var entries = new[] { Entry("healer", 1f, lowHealth, 0), Entry("merchant", 3f, always, 50) };

            var seen = new HashSet<string>();
            for (var seed = 0; seed < 40; seed++)
            {
                seen.Add(Roll(1f, entries, 0.3f, 100, seed).Split('@')[0]);
                Assert.Equal(Roll(1f, entries, 0.3f, 100, seed), Roll(1f, entries, 0.3f, 100, seed));
                // Healthy, the healer is out; poor, the merchant is out; both, nothing comes.
                Assert.StartsWith("merchant@", Roll(1f, entries, 0.9f, 100, seed));
                Assert.StartsWith("healer@", Roll(1f, entries, 0.3f, 49, seed));
                Assert.Equal("none", Roll(1f, entries, 0.9f, 10, seed));
            }
            Assert.Equal(new HashSet<string> { "healer", "merchant" }, seen);
            Assert.Equal("none", Roll(0f, entries, 0.3f, 100, 1));
            Assert.Equal("none", Roll(1f, entries, 0.3f, 100, 1, 0));
        }

        [Fact]
        public void HorseSkillPromptsGoToTheRunnersLaneOnlyWhileTheRaceUIIsOn()
        {
            EngineLoop.Reset();
            var a = new GameObject("A").transform;
            var b = new GameObject("B").transform;
            var shown = new List<(int lane, string text)>();
            System.Action<int, string, Color, float, Sprite> show = (lane, text, color, duration, icon) => shown.Add((lane, text));
            HorseRaceManager.OnHorseSkillPromptUI += show;
            try
            {
                HorseRaceManager.RegisterRunner(2, a);
                HorseRaceManager.RegisterRunner(3, b);
                Assert.False(PopupTextDisplayRouter.TryShowHorseRaceLane(a, "off", Color.white, 1f));
                HorseRaceManager.EnableUI();
                Assert.True(PopupTextDisplayRouter.TryShowHorseRaceLane(a, "dash", Color.white, 1f));

                // A runner moved to another lane leaves its old one; a lane given to another runner drops the first.
                HorseRaceManager.RegisterRunner(5, a);
                Assert.False(HorseRaceManager.TryGetRunner(2, out _));
                HorseRaceManager.RegisterRunner(3, a);
                Assert.False(HorseRaceManager.TryGetLaneIndex(b, out _));
                Assert.False(HorseRaceManager.TryGetRunner(5, out _));
                Assert.False(PopupTextDisplayRouter.TryShowHorseRaceLane(b, "lost", Color.white, 1f));
                Assert.True(PopupTextDisplayRouter.TryShowHorseRaceLane(a, "kick", Color.white, 1f));
                HorseRaceManager.DisableUI();
                Assert.False(PopupTextDisplayRouter.TryShowHorseRaceLane(a, "late", Color.white, 1f));
                Assert.Equal(new[] { (2, "dash"), (3, "kick") }, shown);
            }
            finally
            {
                HorseRaceManager.OnHorseSkillPromptUI -= show;
                HorseRaceManager.DisableUI();
                HorseRaceManager.ClearRunners();
            }
        }

        // A room's block as its prefab lays it out, in an arena of the room's type: the block (asleep until the test has
        // set it up) with the two selectors the player picks from, and the material and texts they show.
        private static (T block, SelectorPickup[] selectors) Block<T>(RoomType roomType) where T : BlockBase
        {
            BattleTests.Arena(roomType, roomType.ToString());
            WorldPickupTests.PickupCanvases();
            Set(ConfigInitSingleton<POBPrefabConfig>.Current, "GenericMaterial", new Material((Shader)null));
            ScriptableObject.CreateInstance<TextConfig>().InitializeCurrent();
            var root = new GameObject(typeof(T).Name);
            root.SetActive(false);
            var selectors = new[] { "Left", "Right" }.Select(side => new GameObject(side).AddComponent<SelectorPickup>()).ToArray();
            foreach (var selector in selectors) selector.transform.SetParent(root.transform);
            return (EntityTests.Set(root.AddComponent<T>(), ("selectors", selectors), ("BlockBattles", new List<BlockBattle>())), selectors);
        }

        // The player walks in (the block's trigger) and picks the left selector.
        private static void EnterAndPickLeft(BlockBase block, SelectorPickup[] selectors)
        {
            block.InitBlock();
            block.SendMessage("OnTriggerEnter2D", new GameObject("Player").AddComponent<BoxCollider2D>());
            selectors[0].HandleInteract(null);
        }

        private static void LeaveBlock(BlockBase block, string prefab)
        {
            block.gameObject.SetActive(false);
            EntityTests.Quit();
            BattleTests.Leave();
            AddressableCatalog.Remove(prefab);
        }

        [Fact]
        public void WhenThePlayersHorseFallsItRetiresAndTheNextRaceIsOffered()
        {
            var (race, selectors) = Block<HorseRaceBlock>(RoomType.GamblingRoom);
            BattleTests.Prefab<EntityBase>("Horse");
            EntityTests.Set(race, ("horseGroups", new List<HorseGroup> { new() { HorseName = "Horse" }, new() { HorseName = "Horse" } }),
                ("positions", new[] { Vector3.zero, Vector3.right }), ("worldStart", new GameObject("Start").transform), ("worldFinish", new GameObject("Finish").transform));
            race.gameObject.SetActive(true);
            try
            {
                EnterAndPickLeft(race, selectors);
                EngineLoop.Run(0.1f);
                var chosen = CoreManager.ActiveCores.Single(core => core.IsPlayer);
                CoreManager.ActiveCores.Single(core => core.EntityType == EntityType.Enemy).TryGetCustomData<int>(out var otherLane);
                race.NotifyRaceResult(otherLane);
                Assert.False(selectors[0].GetComponent<BoxCollider2D>().enabled);

                chosen.GetCoreComponent<Stats>().DecreaseCurrent(StatType.Health, 1000);
                Assert.Equal((false, true), (chosen.Root.activeSelf, selectors[0].GetComponent<BoxCollider2D>().enabled));
            }
            finally
            {
                LeaveBlock(race, "Horse");
            }
        }

        [Fact]
        public void ALabPickSpawnsThePickedGroupForThePlayerAndTheOtherAsEnemies()
        {
            var (lab, selectors) = Block<LabBlock>(RoomType.Lab);
            BattleTests.Prefab<EntityBase>("Rat");
            LabGroup Cage(string name)
            {
                var cage = new GameObject(name).transform;
                BattleTests.Group(cage, "Rat");
                return EntityTests.Set(new LabGroup(), ("EnemeyGroup", cage), ("EndTotalRoomCount", 100f), ("Weight", 1));
            }
            EntityTests.Set(lab, ("groups", new List<LabGroup> { Cage("Red"), Cage("Blue") }), ("positions", new[] { Vector2.zero, Vector2.right }));
            lab.gameObject.SetActive(true);
            try
            {
                EnterAndPickLeft(lab, selectors);
                EngineLoop.Run(0.3f);
                Assert.Equal((1, 1), (CoreManager.CheckActiveEntities(EntityType.Player), CoreManager.CheckActiveEntities(EntityType.Enemy)));
            }
            finally
            {
                LeaveBlock(lab, "Rat");
            }
        }
    }
}
