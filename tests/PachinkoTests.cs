/*
 * Tests the pachinko board generator and a full paid round. The first test checks that the same
 * seed reproduces a layout and that the slot and spawn rules hold over forty seeds. The second
 * test builds the machine's object tree by hand. It seeds the shared gacha random source with the
 * same seed as a separately generated layout, so the built slots carry the same rewards. It then
 * puts a bought ball on the edge shared by two paying slots and expects one payout. Every global
 * it changes is put back in finally.
 */
using System.Collections.Generic;
using System.Linq;
using DALROVO;
using DALROVO.CoreSystem;
using DALROVO.Item;
using DALROVO.POBUtilities;
using TALVOLIX;
using UnityEngine;
using Xunit;
using static Tests.PlayerTests;

namespace Tests
{
    // The board PachinkoGame builds on every enable: config.GenerateLayout(rng).
    public class PachinkoTests
    {
        [Fact]
        public void ASeedRebuildsTheSameBoardWithTheJackpotInsideAndRewardsOnTheStep()
        {
            // A config with no fields set is enough to generate layouts.
            var config = ScriptableObject.CreateInstance<PachinkoBoardConfig>();
            for (var seed = 0; seed < 40; seed++)
            {
                // Two fresh generators with the same seed must give identical slot rewards and
                // identical peg positions and kinds. The out parameter gives the board dimensions
                // used below.
                var layout = config.GenerateLayout(new System.Random(seed), out var board);
                var again = config.GenerateLayout(new System.Random(seed), out _);
                Assert.Equal(layout.slotRewards, again.slotRewards);
                Assert.Equal(layout.pegs.Select(p => (p.position, p.kind)), again.pegs.Select(p => (p.position, p.kind)));

                var slots = layout.slotRewards;
                // A board has 5 to 9 slots, and the jackpot is never an edge slot. With 7 slots,
                // for example, the jackpot index must fall in 1..5.
                Assert.InRange(slots.Length, 5, 9);
                Assert.InRange(layout.jackpotIndex, 1, slots.Length - 2);
                // The jackpot slot lists a reward of 0, while both edge slots pay 5.
                Assert.Equal(0, slots[layout.jackpotIndex]);
                Assert.Equal(5, slots[0]);
                Assert.Equal(5, slots[slots.Length - 1]);
                // && binds tighter than ||, so 5 passes on its own and 40 passes the second
                // clause, while 15 or 110 fail.
                Assert.All(slots.Where((_, i) => i != layout.jackpotIndex), reward => Assert.True(reward == 5 || reward % 10 == 0 && reward <= 100));
                Assert.NotEmpty(layout.pegs);
                // A slot must be at least four ball radii tall.
                Assert.True(board.slotHeight >= board.ballRadius * 4f);
                // The spawn range must be non-empty and lie within half the board width on either
                // side of centre. A width of 10, for example, allows -5..5.
                Assert.True(layout.spawnMinX < layout.spawnMaxX);
                Assert.InRange(layout.spawnMinX, -board.boardWidth / 2, board.boardWidth / 2);
                Assert.InRange(layout.spawnMaxX, -board.boardWidth / 2, board.boardWidth / 2);
            }
        }

        // The machine as its prefab holds it: the containers, the selector, the hidden jackpot animator and the prefabs it
        // builds the board from (a peg with its mover and rotator). A ball dropped through the selector is moved to where
        // two paying slots meet: the first slot pays it and pools it, and the second no longer sees it.
        [Fact]
        public void ABallWhereTwoSlotsMeetIsPaidOnce()
        {
            EntityTests.Scene();
            WorldPickupTests.PickupCanvases();
            EntityTests.Set(ScriptableObject.CreateInstance<POBPrefabConfig>(), ("TextPopup", new GameObject("Popup").AddComponent<DamageNumbersPro.DamageNumberMesh>())).InitializeCurrent();
            var player = Hero((StatType.Health, 100));
            // Each template is kept inactive, so its component does not run as a live scene
            // object.
            GameObject Prefab<T>(string name) where T : Component
            {
                var prefab = new GameObject(name);
                prefab.SetActive(false);
                prefab.AddComponent<T>();
                return prefab;
            }
            var peg = Prefab<PachinkoPeg>("Peg");
            // The peg template gets Mover and Rotator children, assigned by name into its
            // attachment fields.
            EntityTests.Set(peg.GetComponent<PachinkoPeg>(), ("movingAttachment", Child<PachinkoPegMover>(peg.transform, "Mover")), ("rotatingAttachment", Child<PachinkoPegRotator>(peg.transform, "Rotator")));
            // A ball costs 10 coins, exactly the amount the player is given before the round.
            var config = EntityTests.Set(ScriptableObject.CreateInstance<PachinkoBoardConfig>(), ("ballCost", new Dictionary<ResourceType, int> { [ResourceType.Coin] = 10 }));
            var machine = new GameObject("Pachinko");
            // The machine stays inactive until every field is wired, because enabling is what
            // builds the board.
            machine.SetActive(false);
            var game = machine.AddComponent<PachinkoGame>();
            var (slots, selector) = (Child<Transform>(game, "Slots"), Child<SelectorPickup>(game, "Selector"));
            Child<SpriteRenderer>(selector, "Sprite");
            EntityTests.Set(game, ("boardConfig", config), ("ballPrefab", Prefab<PachinkoBall>("Ball")), ("pegPrefab", peg), ("wallPrefab", Prefab<PachinkoWall>("Wall")),
                ("slotTriggerPrefab", Prefab<PachinkoSlot>("Slot")), ("spawnPointPrefab", Prefab<PachinkoSpawnPoint>("Spawn")), ("pegContainer", Child<Transform>(game, "Pegs")),
                ("wallContainer", Child<Transform>(game, "Walls")), ("slotContainer", slots), ("ballContainer", Child<Transform>(game, "Balls")),
                ("selectorPickup", selector), ("animator", Child<Animator>(game, "Jackpot")));
            // This uses seed 1, the same seed given to GachaRng below, so these rewards match the
            // slots the machine builds.
            var rewards = config.GenerateLayout(new System.Random(1), out _).slotRewards;
            var (rng, paid) = (RngUtility.GachaRng, new List<int>());
            RngUtility.GachaRng = new System.Random(1);
            // Records the coin amount of every resource increase on the player, so the number of
            // payouts can be counted.
            SubjectEvent<IncreaseResourceEvent, Core, Dictionary<ResourceType, int>>.Register(player.Core, r => paid.Add(r[ResourceType.Coin]));
            try
            {
                player.Inventory.ResourceInventory.CurrentResources[ResourceType.Coin] = 10;
                machine.SetActive(true);
                // The interaction must succeed, spending the 10 coins and putting a ball in the
                // machine.
                Assert.True(selector.TryTriggerInteraction(player.Core));
                // Finds the first pair of neighbouring slots that both pay. With rewards 5, 0, 20,
                // 30 and so on, k is 2. Only the jackpot lists 0 and at least five slots exist, so
                // such a pair is always found.
                var i = Enumerable.Range(0, rewards.Length - 1).First(k => rewards[k] > 0 && rewards[k + 1] > 0);
                var slot = slots.GetChild(i).GetComponent<Collider2D>().bounds;
                // Puts the ball at the right edge of slot i, at mid height, where it meets slot
                // i+1.
                game.GetComponentInChildren<PachinkoBall>().transform.position = new Vector3(slot.max.x, slot.center.y);
                // Runs the engine for 0.1 seconds so the slot triggers see the ball.
                EngineLoop.Run(0.1f);
                // Single fails unless exactly one payout happened, and that payout must be one of
                // the two slots' rewards.
                Assert.Contains(paid.Single(), new[] { rewards[i], rewards[i + 1] });
                // The HUD score shows the payout in coin format.
                Assert.Equal(paid[0].CoinString(), PachinkoHUD.Score);
            }
            finally
            {
                RngUtility.GachaRng = rng;
                machine.SetActive(false);
                EntityTests.Quit();
                // The config singletons' Current is cleared through reflection, so later tests
                // start without them.
                foreach (var type in new[] { typeof(PickupConfig), typeof(POBPrefabConfig) })
                    typeof(ConfigInitSingleton<>).MakeGenericType(type).GetProperty("Current").SetValue(null, null);
                EngineLoop.Reset();
            }
        }
    }
}
