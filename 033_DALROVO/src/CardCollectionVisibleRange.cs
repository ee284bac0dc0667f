/*
 * Holds a half-open index range: (10, 20) covers indices 10 through 19, which is ten cards.
 */
namespace DALROVO
{
    /// <summary>当前可见的卡牌索引范围（<see cref="CardCollectionPanel"/>）。</summary>
    public readonly struct CardCollectionVisibleRange
    {
        /// <summary>
        /// Values are stored as given; nothing orders or clamps them.
        /// </summary>
        public CardCollectionVisibleRange(int startIndex, int endIndexExclusive)
        {
            StartIndex        = startIndex;
            EndIndexExclusive = endIndexExclusive;
        }

        /// <summary>可见范围的起始下标（含）。</summary>
        public int StartIndex { get; }

        /// <summary>可见范围的结束下标（不含，即 exclusive）。</summary>
        public int EndIndexExclusive { get; }
    }
}
