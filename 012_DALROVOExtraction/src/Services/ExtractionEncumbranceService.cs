using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Picks the encumbrance tier for a carried weight: the tier with the highest start that the
    /// load (weight as a percent of capacity) has reached.
    /// </summary>
    public static class ExtractionEncumbranceService
    {
        public static bool TrySelectTier(List<ExtractionEncumbranceTierDefinition> tiers, int totalWeight, int capacity, out ExtractionEncumbranceTierDefinition tier)
        {
            tier = null;
            if (tiers == null || capacity <= 0)
            {
                return false;
            }

            long loadPercent = (long)System.Math.Max(0, totalWeight) * 100 / capacity;
            foreach (ExtractionEncumbranceTierDefinition candidate in tiers)
            {
                if (candidate != null && candidate.MinLoadPercent <= loadPercent &&
                    (tier == null || candidate.MinLoadPercent > tier.MinLoadPercent))
                {
                    tier = candidate;
                }
            }

            return tier != null;
        }
    }
}
