/*
 * Covers room blocks and the transition-room special roll. Room tests build a prefab, which stays
 * inactive while reflection fills its serialized fields. They enter the room through the scene
 * manager and pick a selector, then check what the block spawns or re-enables. Block tests attach
 * a block straight into a battle arena instead of going through a room prefab. The transition
 * tests call the resolver directly with a player snapshot and a seeded Random. Every setup is
 * paired with a teardown in a finally block, because configs, catalogs and horse-race runners are
 * static and would otherwise leak into later tests.
 */
using System.Collections.Generic;
using System.Linq;
using DALROVO;
using DALROVO.AbilitySystem.EffectComponents;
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
            // Each field is set by reflection through the shared Set helper, nesting one call
            // inside the next. The entry gets one condition and a coin-only price override.
            var entry = Set(Set(Set(new TransitionRoomSpecialEntry(), "Id", id), "Weight", weight), "Conditions", new List<TransitionRoomSpecialCondition> { condition });
            return Set(entry, "BasePriceOverride", new List<TransitionRoomSpecialResourcePrice> { Set(Set(new TransitionRoomSpecialResourcePrice(), "ResourceType", ResourceType.Coin), "Amount", coinPrice) });
        }

        private static string Roll(float chance, IReadOnlyList<TransitionRoomSpecialEntry> entries, float health, int coins, int seed, int points = 3)
        {
            // The snapshot holds only the health fraction and the coin count that the conditions
            // and prices check; the other arguments are passed as they stand.
            var player = new TransitionRoomSpecialPlayerSnapshot(health, new Dictionary<ResourceType, int> { [ResourceType.Coin] = coins }, 0, 0, 0, health * 100, 100);
            var result = TransitionRoomSpecialResolver.Roll(chance, entries, player, points, new System.Random(seed));
            // The output is the entry's Id and its spawn point index, such as "merchant@2", or
            // "none" when nothing spawns.
            return result.ShouldSpawn ? result.Entry.Id + "@" + result.SpawnPointIndex : "none";
        }

        // A room of the given type holding one block between selector pickups (a sprite each), in the scene of a battle
        // with the pickups' configs and their material.
        private static (GameObject prefab, T block) RoomWith<T>(RoomType type, params string[] selectors) where T : BlockBase
        {
            BattleTests.Arena(type, "Arena");
            WorldPickupTests.PickupCanvases();
            // The pickups need a generic material in the prefab config before any selector is
            // built.
            EntityTests.Set(ConfigInitSingleton<POBPrefabConfig>.Current, ("GenericMaterial", new Material(Shader.Find("Sprites/Pickup"))));
            ScriptableObject.CreateInstance<TextConfig>().InitializeCurrent();
            var prefab = new GameObject(type.ToString());
            // The prefab stays inactive, so the Room and the block do not wake up before their
            // serialized fields are filled in.
            prefab.SetActive(false);
            EntityTests.Set(prefab.AddComponent<Room>(), ("RoomConfig", EntityTests.Set(ScriptableObject.CreateInstance<RoomConfig>(), ("RoomType", type))));
            var block = Child<T>(prefab.transform, "Block");
            EntityTests.Set(block, ("BlockBattles", new List<BlockBattle>()), ("musicReference", new AudioReference()),
                ("selectors", selectors.Select(lane => { var pickup = Child<SelectorPickup>(block, lane); Child<SpriteRenderer>(pickup, "Sprite"); return pickup; }).ToArray()));
            return (prefab, block);
        }

        // The room entered from its prefab through the scene manager, as a door enters it; then the player walks into the block.
        private static T Enter<T>(GameObject prefab) where T : BlockBase
        {
            DoorTests.RoomChange(prefab, prefab.GetComponent<Room>().RoomConfig.RoomType).ChangeRoom(LevelType.Level_1, prefab.name);
            // Loading the room takes a few frames; 0.2 s lets the scene manager activate the
            // pooled copy before it is searched.
            EngineLoop.Run(0.2f);
            var block = POBSceneManager.CurrentRoom.GetComponentInChildren<T>();
            // The trigger is sent to the instance in the current room, not to the prefab, since
            // the prefab itself stays inactive.
            block.SendMessage("OnTriggerEnter2D", Player.Instance.Core.GetComponent<BoxCollider2D>());
            return block;
        }

        private static void Leave(GameObject prefab)
        {
            // The room is deactivated before LeaveRoomChange, as the scene manager does, so the
            // pooled copy does not carry over.
            POBSceneManager.CurrentRoom.gameObject.SetActive(false);   // put back in its pool, as the scene manager leaves a room
            DoorTests.LeaveRoomChange(prefab.name);
            EngineLoop.Reset();
            // Each ConfigInitSingleton<T>.Current is set back to null by reflection, so the next
            // test sets up its configs from scratch.
            foreach (var config in new[] { typeof(PickupConfig), typeof(POBPrefabConfig), typeof(TextConfig) })
                typeof(ConfigInitSingleton<>).MakeGenericType(config).GetProperty("Current").SetValue(null, null);
        }

        [Fact]
        public void AHorseRaceRoomEnteredFromItsPrefabOffersItsSelectorsAtThePrefabsPrice()
        {
            var (race, horses) = RoomWith<HorseRaceBlock>(RoomType.GamblingRoom, "Lane1", "Lane2");
            var icons = Enumerable.Range(0, 2).Select(_ => Sprite.Create(new Texture2D(4, 4), new Rect(0, 0, 4, 4), Vector2.zero)).ToArray();
            // Odds are turned off, so each selector shows the flat base price of 40 coins rather
            // than a computed one.
            EntityTests.Set(horses, ("horseGroups", icons.Select((icon, i) => new HorseGroup { Icon = icon, HorseName = "Horse" + i }).ToList()), ("enableOddsSystem", false),
                ("basePrice", new Dictionary<ResourceType, int> { [ResourceType.Coin] = 40 }), ("worldStart", Child<Transform>(horses, "Start")), ("worldFinish", Child<Transform>(horses, "Finish")));
            try
            {
                var offered = Enter<HorseRaceBlock>(race).GetComponentsInChildren<SelectorPickup>();
                Assert.All(offered, selector => Assert.Equal((true, 40), (selector.GetComponent<BoxCollider2D>().enabled, selector.GetBasePrice()[ResourceType.Coin])));
                // The icons are compared as sets, because the test does not fix which lane shows
                // which horse.
                Assert.Equal(icons.ToHashSet(), offered.Select(selector => selector.GetComponentInChildren<SpriteRenderer>().sprite).ToHashSet());
            }
            finally
            {
                Leave(race);
            }
        }

        // The lab's two groups (a rat each) are rolled onto its selectors; each of its two rounds fights the picked group for
        // the player, a round won gives its reward (a chest), and the last round's result rolls no further round.
        [Fact]
        public void ALabRoomEnteredFromItsPrefabFightsThePickedGroupForThePlayerEveryRoundAndGivesItsRewardWhenARoundIsWon()
        {
            var (lab, block) = RoomWith<LabBlock>(RoomType.Lab, "Left", "Right");
            BattleTests.Prefab<EntityBase>("Rat");
            // Each cage is a child holding one rat group. Its high end room count and equal weight
            // let either cage be rolled.
            LabGroup Cage(string name)
            {
                var cage = Child<Transform>(block, name);
                BattleTests.Group(cage, "Rat");
                return EntityTests.Set(new LabGroup(), ("EnemeyGroup", cage), ("EndTotalRoomCount", 99f), ("Weight", 1));
            }
            var chest = new GameObject("Chest");
            chest.SetActive(false);
            // With a chance of 1, a won round always spawns a clone of the chest, named
            // "Chest(Clone)".
            var reward = new SpecialReward { Prefabs = new List<ChanceObject> { new() { Prefab = chest, Chance = 1 } }, SpawnPoint = Child<Transform>(block, "Reward") };
            EntityTests.Set(block, ("maxRounds", 2), ("groups", new List<LabGroup> { Cage("Red"), Cage("Blue") }), ("positions", new[] { Vector2.zero, Vector2.right }),
                ("extraRewards", new List<SpecialReward> { reward }));
            try
            {
                var room = Enter<LabBlock>(lab);
                var selectors = room.GetComponentsInChildren<SelectorPickup>();
                for (var round = 1; round <= 2; round++)
                {
                    Assert.All(selectors, selector => Assert.True(selector.GetComponent<BoxCollider2D>().enabled));
                    // The same selector is picked every round. The cage it names turns to the
                    // player's side, and the other cage stays hostile.
                    selectors[0].TryTriggerInteraction(Player.Instance.Core);
                    EngineLoop.Run(0.3f);
                    var sides = new[] { "Red", "Blue" }.Select(cage => room.transform.Find(cage)).Select(cage => (CoreManager.CheckActiveEntities(cage, EntityType.Player), CoreManager.CheckActiveEntities(cage, EntityType.Enemy)));
                    // The sides are sorted before comparing, because which cage was picked depends
                    // on the roll. One cage must hold only a player entity and the other only an
                    // enemy.
                    Assert.Equal(new[] { (0, 1), (1, 0) }, sides.OrderBy(side => side));
                    // Killing the single enemy core wins the round; 0.1 s later the chest count
                    // must equal the round number.
                    CoreManager.ActiveCores.Single(core => core.EntityType == EntityType.Enemy).GetCoreComponent<Stats>().DecreaseCurrent(StatType.Health, 1000);
                    EngineLoop.Run(0.1f);
                    Assert.Equal(round, Object.FindObjectsOfType<Transform>().Count(found => found.name == "Chest(Clone)"));
                }
                // After the last of the two rounds, no selector is re-enabled.
                Assert.All(selectors, selector => Assert.False(selector.GetComponent<BoxCollider2D>().enabled));
            }
            finally
            {
                Leave(lab);
                // The rat prefab is removed from the addressable catalog so later tests cannot
                // find it.
                AddressableCatalog.Remove("Rat");
            }
        }

        [Fact]
        public void ATransitionRoomRollsOnlyWhatThePlayersStateAndPurseAllowAndRepeatsForASeed()
        {
            // The healer needs health at or below 50%; the merchant has no condition but costs 50
            // coins.
            var lowHealth = Set(Set(new TransitionRoomSpecialCondition(), "Type", TransitionRoomSpecialConditionType.HpPercentLessOrEqual), "PercentValue", 0.5f);
            var always = new TransitionRoomSpecialCondition();
            var entries = new[] { Entry("healer", 1f, lowHealth, 0), Entry("merchant", 3f, always, 50) };

            var seen = new HashSet<string>();
            for (var seed = 0; seed < 40; seed++)
            {
                seen.Add(Roll(1f, entries, 0.3f, 100, seed).Split('@')[0]);
                // The same seed gives the same result, including the spawn point, every time.
                Assert.Equal(Roll(1f, entries, 0.3f, 100, seed), Roll(1f, entries, 0.3f, 100, seed));
                // Healthy, the healer is out; poor, the merchant is out; both, nothing comes.
                Assert.StartsWith("merchant@", Roll(1f, entries, 0.9f, 100, seed));
                Assert.StartsWith("healer@", Roll(1f, entries, 0.3f, 49, seed));
                Assert.Equal("none", Roll(1f, entries, 0.9f, 10, seed));
            }
            // Over seeds 0 to 39, at 30% health with 100 coins, both entries must come up at least
            // once, so the roll uses the weights and does not always pick the heavier one.
            Assert.Equal(new HashSet<string> { "healer", "merchant" }, seen);
            Assert.Equal("none", Roll(0f, entries, 0.3f, 100, 1));
            // A chance of 0, or zero spawn points, gives no spawn even when an entry qualifies.
            Assert.Equal("none", Roll(1f, entries, 0.3f, 100, 1, 0));
        }

        [Fact]
        public void HorseSkillPromptsGoToTheRunnersLaneOnlyWhileTheRaceUIIsOn()
        {
            EngineLoop.Reset();
            var a = new GameObject("A").transform;
            var b = new GameObject("B").transform;
            var shown = new List<(int lane, string text)>();
            // Only the lane and text of each prompt are kept; colour, duration and icon are not
            // checked.
            System.Action<int, string, Color, float, Sprite> show = (lane, text, color, duration, icon) => shown.Add((lane, text));
            HorseRaceManager.OnHorseSkillPromptUI += show;
            try
            {
                HorseRaceManager.RegisterRunner(2, a);
                HorseRaceManager.RegisterRunner(3, b);
                // Before EnableUI the router refuses, and the show handler never sees "off".
                Assert.False(PopupTextDisplayRouter.TryShowHorseRaceLane(a, "off", Color.white, 1f));
                HorseRaceManager.EnableUI();
                Assert.True(PopupTextDisplayRouter.TryShowHorseRaceLane(a, "dash", Color.white, 1f));

                // A runner moved to another lane leaves its old one; a lane given to another runner drops the first.
                HorseRaceManager.RegisterRunner(5, a);
                Assert.False(HorseRaceManager.TryGetRunner(2, out _));
                HorseRaceManager.RegisterRunner(3, a);
                // Moving a from lane 5 to lane 3 empties lane 5 and takes lane 3 away from b, so b
                // has no lane at all.
                Assert.False(HorseRaceManager.TryGetLaneIndex(b, out _));
                Assert.False(HorseRaceManager.TryGetRunner(5, out _));
                Assert.False(PopupTextDisplayRouter.TryShowHorseRaceLane(b, "lost", Color.white, 1f));
                Assert.True(PopupTextDisplayRouter.TryShowHorseRaceLane(a, "kick", Color.white, 1f));
                HorseRaceManager.DisableUI();
                Assert.False(PopupTextDisplayRouter.TryShowHorseRaceLane(a, "late", Color.white, 1f));
                // Only the prompts shown while the UI was on, with a runner holding a lane, reach
                // the handler, and each carries a's lane at that moment.
                Assert.Equal(new[] { (2, "dash"), (3, "kick") }, shown);
            }
            finally
            {
                HorseRaceManager.OnHorseSkillPromptUI -= show;
                // HorseRaceManager is static, so the handler, the UI flag and the runners are all
                // cleared here so they do not reach other tests.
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
            // A material with no shader is enough here, since these tests never check how anything
            // looks.
            Set(ConfigInitSingleton<POBPrefabConfig>.Current, "GenericMaterial", new Material((Shader)null));
            ScriptableObject.CreateInstance<TextConfig>().InitializeCurrent();
            var root = new GameObject(typeof(T).Name);
            root.SetActive(false);
            var selectors = new[] { "Left", "Right" }.Select(side => new GameObject(side).AddComponent<SelectorPickup>()).ToArray();
            foreach (var selector in selectors) selector.transform.SetParent(root.transform);
            // Both selectors are direct children of the block's root, which stays inactive until
            // the test has set the block's fields.
            return (EntityTests.Set(root.AddComponent<T>(), ("selectors", selectors), ("BlockBattles", new List<BlockBattle>())), selectors);
        }

        // The player walks in (the block's trigger) and picks the left selector.
        private static void EnterAndPickLeft(BlockBase block, SelectorPickup[] selectors)
        {
            block.InitBlock();
            // Any BoxCollider2D on an object named "Player" is enough to trigger the block.
            block.SendMessage("OnTriggerEnter2D", new GameObject("Player").AddComponent<BoxCollider2D>());
            // The interactor passed is null, so picking the selector must not depend on who picked
            // it.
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
            // Two horse groups get two positions; the player's pick turns one horse into the
            // player's core, and the other stays an enemy.
            EntityTests.Set(race, ("horseGroups", new List<HorseGroup> { new() { HorseName = "Horse" }, new() { HorseName = "Horse" } }),
                ("positions", new[] { Vector3.zero, Vector3.right }), ("worldStart", new GameObject("Start").transform), ("worldFinish", new GameObject("Finish").transform));
            race.gameObject.SetActive(true);
            try
            {
                EnterAndPickLeft(race, selectors);
                EngineLoop.Run(0.1f);
                var chosen = CoreManager.ActiveCores.Single(core => core.IsPlayer);
                // Each horse's lane is stored as custom data on its core, and the enemy's lane is
                // read so it can be declared the winner.
                CoreManager.ActiveCores.Single(core => core.EntityType == EntityType.Enemy).TryGetCustomData<int>(out var otherLane);
                race.NotifyRaceResult(otherLane);
                // After a lost race the selector stays disabled, so no new race is offered yet.
                Assert.False(selectors[0].GetComponent<BoxCollider2D>().enabled);

                chosen.GetCoreComponent<Stats>().DecreaseCurrent(StatType.Health, 1000);
                // Only once the player's horse is killed is its root deactivated and the left
                // selector re-enabled for the next race.
                Assert.Equal((false, true), (chosen.Root.activeSelf, selectors[0].GetComponent<BoxCollider2D>().enabled));
            }
            finally
            {
                LeaveBlock(race, "Horse");
            }
        }

        [Fact]
        public void WithOneHorseForTwoLanesTheRaceEndsWhenThatHorseFinishes()
        {
            var (race, selectors) = Block<HorseRaceBlock>(RoomType.GamblingRoom);
            BattleTests.Prefab<EntityBase>("Pony");
            // finishAlertInfo is set because a finish raises that alert, and the test needs a
            // non-null value.
            EntityTests.Set(race, ("horseGroups", new List<HorseGroup> { new() { HorseName = "Pony" } }), ("finishAlertInfo", new DALROVO.POBUtilities.AlertInfo()),
                ("positions", new[] { Vector3.zero }), ("worldStart", new GameObject("Start").transform), ("worldFinish", new GameObject("Finish").transform));
            race.gameObject.SetActive(true);
            try
            {
                EnterAndPickLeft(race, selectors);
                EngineLoop.Run(0.1f);
                CoreManager.ActiveCores.Single(core => core.IsPlayer).TryGetCustomData<int>(out var lane);
                // The selector stays disabled for as long as the race is running.
                Assert.False(selectors[0].GetComponent<BoxCollider2D>().enabled);
                // The single pony is the player's, so when its own lane finishes the race ends,
                // even though a second lane has no horse.
                race.NotifyRaceResult(lane);
                Assert.True(selectors[0].GetComponent<BoxCollider2D>().enabled);
            }
            finally
            {
                LeaveBlock(race, "Pony");
            }
        }
    }
}
