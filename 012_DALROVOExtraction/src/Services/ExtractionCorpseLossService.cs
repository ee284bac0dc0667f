using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// The lenient corpse loss: of the items a death would lose, only the given fraction (rounded
    /// up, the cheapest first) stays on the corpse; the rest is kept.
    /// </summary>
    public static class ExtractionCorpseLossService
    {
        public static void SplitLenientTierItems(List<(string, int)> candidates, float lostFraction, List<string> corpseLoss, List<string> kept)
        {
            if (candidates == null || corpseLoss == null || kept == null)
            {
                return;
            }

            var ordered = new List<(string Id, int Value, int Order)>();
            for (int i = 0; i < candidates.Count; i++)
            {
                ordered.Add((candidates[i].Item1, candidates[i].Item2, i));
            }

            ordered.Sort((a, b) => a.Value != b.Value ? a.Value.CompareTo(b.Value) : a.Order.CompareTo(b.Order));
            int lostCount = (int)Math.Ceiling(ordered.Count * Math.Clamp(lostFraction, 0f, 1f));
            for (int i = 0; i < ordered.Count; i++)
            {
                (i < lostCount ? corpseLoss : kept).Add(ordered[i].Id);
            }
        }
    }
}
