/*
 * Checks that ScoreInventoryProvider turns a MatchHistoryRecord into the read-only score screen
 * view: stat lines formatted from the record's snapshots, keepsakes parsed from a comma list, and
 * empty results when there is no record.
 */
using System.Linq;
using DALROVO;
using Xunit;

namespace Tests
{
    // The score screen and match history show a finished run through these read-only providers.
    public class InventoryTests
    {
        [Fact]
        public void TheScoreScreenShowsTheRunsRecordedStatsAndKeepsakes()
        {
            // The blank middle entry of the comma list is dropped, so the snapshot below holds two
            // ids and an equipped count of 2.
            var record = new MatchHistoryRecord { EquippedKeepsake = "fang, ,idol" };
            record.PlayerStatSnapshots[StatType.Health] = 100f;
            // The current snapshot gives the left side of the Health line, and 45.7 shows as 45,
            // so the value is cut rather than rounded.
            record.PlayerStatCurrentSnapshots[StatType.Health] = 45.7f;
            record.PlayerStatSnapshots[StatType.Armor] = 2f;
            record.PlayerStatSnapshots[StatType.CriticalChancePercent] = 0.25f;
            record.PlayerStatSnapshots[StatType.StaminaRecovery] = 3f;
            // MovementVectorPercent has no line in the expected text, so this stat is left out of
            // the listing.
            record.PlayerStatSnapshots[StatType.MovementVectorPercent] = 1.1f;
            IInventoryDataProvider provider = new ScoreInventoryProvider(record);

            Assert.True(provider.IsReadOnly);
            // A crit chance of 0.25 shows as 25%, and StaminaRecovery gets a per-second suffix.
            Assert.Equal("Health:  45/100\nArmor:  3\nCriticalChancePercent:  25%\nStaminaRecovery:  3/S\n",
                provider.GetStatsText().Replace("\r", ""));
            var snapshot = provider.GetKeepsakeSnapshot();
            Assert.Equal(new[] { "fang", "idol" }, snapshot.Entries.Select(entry => entry.Id));
            Assert.Equal(2, snapshot.EquippedCount);
            Assert.Empty(provider.GetKeepsakes());
            Assert.Null(provider.GetKeepsakeIcon());

            // With no stat snapshots the totals stand in; an empty score gives an empty record.
            record.PlayerStatSnapshots.Clear();
            record.TotalDamageDealt = 1234.4f;
            // The damage dealt of 1234.4 shows as 1234, and damage taken that was never set shows
            // as 0.
            Assert.StartsWith("MatchHistoryDamageDealt: 1234\nMatchHistoryDamageTaken: 0\n", provider.GetStatsText().Replace("\r", ""));
            var empty = new ScoreInventoryProvider(null);
            Assert.Empty(empty.GetWeapons());
            Assert.Empty(empty.GetKeepsakeSnapshot().Entries);
        }
    }
}
