/*
 * Immutable snapshot of one card series for the collection view, pairing its card list with an
 * unlocked count and a banned flag.
 */
using System.Collections.Generic;

namespace DALROVO
{
    public readonly struct CardCollectionSeriesView
    {
        public CardCollectionSeriesView(ItemSeries series, IReadOnlyList<CardDataSO> cards,
            int unlockedCount, bool isBanned)
        {
            Series = series;
            Cards = cards;
            // A null card list gives a total of zero rather than throwing.
            TotalCount = cards != null ? cards.Count : 0;
            UnlockedCount = unlockedCount;
            IsBanned = isBanned;
        }

        public ItemSeries Series { get; }
        public IReadOnlyList<CardDataSO> Cards { get; }
        public int TotalCount { get; }
        public int UnlockedCount { get; }
        public bool IsBanned { get; }
    }
}
