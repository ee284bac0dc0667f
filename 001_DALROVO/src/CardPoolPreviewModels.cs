/*
 * Holds read-only results for a card pool preview. Each entry pairs one card with its pool status,
 * the modifier decision, a reason text and a filter source. The snapshot gathers the entries
 * together with run context and counts how many entries have each status. All values are set in
 * the constructors and exposed through get-only properties.
 */
using System.Collections.Generic;
using System.Linq;
using DALROVO.AbilitySystem.EffectComponents;

namespace DALROVO
{
    public sealed class CardPoolPreviewEntry
    {
        public CardPoolPreviewEntry(
            CardDataSO card,
            CardPoolPreviewStatus status,
            CardPoolModifierDecision modifierDecision,
            string reason,
            string filterSource)
        {
            Card = card;
            Status = status;
            ModifierDecision = modifierDecision;
            Reason = reason;
            FilterSource = filterSource;
        }

        public CardDataSO Card { get; }
        public CardPoolPreviewStatus Status { get; }
        public CardPoolModifierDecision ModifierDecision { get; }
        public string Reason { get; }
        public string FilterSource { get; }
        /// <summary>
        /// Worked out again on each access from `Card` by `CardUtility`, not stored.
        /// </summary>
        public bool IsNegativeEffectCard => CardUtility.IsNegativeEffectCard(Card);
    }

    public sealed class CardPoolPreviewSnapshot
    {
        public CardPoolPreviewSnapshot(
            bool hasCore,
            bool filterScopeActive,
            GameRunMode runMode,
            IReadOnlyList<CardPoolPreviewEntry> entries)
        {
            HasCore = hasCore;
            FilterScopeActive = filterScopeActive;
            RunMode = runMode;
            // A null list becomes an empty array, so `Entries` is never null and every count below
            // is zero.
            Entries = entries ?? System.Array.Empty<CardPoolPreviewEntry>();
            TotalCount = Entries.Count;
            // The counts are taken once, here. The five status counts cover only these statuses,
            // so their sum equals `TotalCount` only when no other status value occurs among the
            // entries.
            AvailableCount = Entries.Count(entry =>
                entry.Status == CardPoolPreviewStatus.Available);
            OwnedCount = Entries.Count(entry =>
                entry.Status == CardPoolPreviewStatus.Owned);
            SeriesBannedCount = Entries.Count(entry =>
                entry.Status == CardPoolPreviewStatus.SeriesBanned);
            LockedSeriesCount = Entries.Count(entry =>
                entry.Status == CardPoolPreviewStatus.LockedSeries);
            CardPoolBlockedCount = Entries.Count(entry =>
                entry.Status == CardPoolPreviewStatus.CardPoolBlocked);
        }

        public bool HasCore { get; }
        public bool FilterScopeActive { get; }
        public GameRunMode RunMode { get; }
        public IReadOnlyList<CardPoolPreviewEntry> Entries { get; }
        public int TotalCount { get; }
        public int AvailableCount { get; }
        public int OwnedCount { get; }
        public int SeriesBannedCount { get; }
        public int LockedSeriesCount { get; }
        public int CardPoolBlockedCount { get; }
    }
}
