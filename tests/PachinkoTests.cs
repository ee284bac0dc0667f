using System.Linq;
using TALVOLIX;
using UnityEngine;
using Xunit;

namespace Tests
{
    // The board PachinkoGame builds on every enable: config.GenerateLayout(rng).
    public class PachinkoTests
    {
        [Fact]
        public void ASeedRebuildsTheSameBoardWithTheJackpotInsideAndRewardsOnTheStep()
        {
            var config = ScriptableObject.CreateInstance<PachinkoBoardConfig>();
            for (var seed = 0; seed < 40; seed++)
            {
                var layout = config.GenerateLayout(new System.Random(seed), out var board);
                var again = config.GenerateLayout(new System.Random(seed), out _);
                Assert.Equal(layout.slotRewards, again.slotRewards);
                Assert.Equal(layout.pegs.Select(p => (p.position, p.kind)), again.pegs.Select(p => (p.position, p.kind)));

                var slots = layout.slotRewards;
                Assert.InRange(slots.Length, 5, 9);
                Assert.InRange(layout.jackpotIndex, 1, slots.Length - 2);
                Assert.Equal(0, slots[layout.jackpotIndex]);
                Assert.Equal(5, slots[0]);
                Assert.Equal(5, slots[slots.Length - 1]);
                Assert.All(slots.Where((_, i) => i != layout.jackpotIndex), reward => Assert.True(reward == 5 || reward % 10 == 0 && reward <= 100));
                Assert.NotEmpty(layout.pegs);
                Assert.True(board.slotHeight >= board.ballRadius * 4f);
                Assert.True(layout.spawnMinX < layout.spawnMaxX);
                Assert.InRange(layout.spawnMinX, -board.boardWidth / 2, board.boardWidth / 2);
                Assert.InRange(layout.spawnMaxX, -board.boardWidth / 2, board.boardWidth / 2);
            }
        }
    }
}
