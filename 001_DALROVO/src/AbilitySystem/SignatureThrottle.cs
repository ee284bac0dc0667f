/*
 * Counts how often each key is seen, so callers can report only the first occurrence of a
 * signature and later list the most frequent ones.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.AbilitySystem
{
    public sealed class SignatureThrottle<TKey>
    {
        private readonly Dictionary<TKey, int> counts;

        public SignatureThrottle(IEqualityComparer<TKey> comparer = null)
        {
            counts = comparer == null
                ? new Dictionary<TKey, int>()
                : new Dictionary<TKey, int>(comparer);
        }

        public int Total { get; private set; }
        public int DistinctSignatures => counts.Count;

        public bool RegisterAndShouldReport(TKey key)
        {
            Total++;
            int count;
            // Returns true only on a key's first registration since the last Reset; Total counts
            // every call, including repeats.
            var firstOccurrence = !counts.TryGetValue(key, out count);
            counts[key] = count + 1;
            return firstOccurrence;
        }

        public int CountOf(TKey key)
        {
            int count;
            return counts.TryGetValue(key, out count) ? count : 0;
        }

        public void Reset()
        {
            Total = 0;
            counts.Clear();
        }

        public List<KeyValuePair<TKey, int>> TopSignatures(int topN)
        {
            var list = new List<KeyValuePair<TKey, int>>(counts);
            // Sorts by count, highest first; List.Sort is not stable, so ties come out in no fixed
            // order.
            list.Sort((KeyValuePair<TKey, int> a, KeyValuePair<TKey, int> b) =>
                b.Value.CompareTo(a.Value));
            // A negative topN keeps every entry, and a topN of 0 returns an empty list.
            if (topN >= 0 && list.Count > topN)
            {
                list.RemoveRange(topN, list.Count - topN);
            }

            return list;
        }
    }
}
