/*
 * Sums the positive weights and draws a value in the range from zero to that total from a Random
 * seeded with the seed. It then walks the candidates, subtracting each weight until the value
 * drops below zero.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Picks a hostile explorer among given candidates by weight; the same seed always picks the
    /// same one.
    /// </summary>
    public static class ExtractionHostileExplorerSelectionService
    {
        public static bool TrySelectCandidateBySeed(List<ExtractionHostileExplorerDefinition> candidates, int seed, out ExtractionHostileExplorerDefinition encounter)
        {
            encounter = null;
            if (candidates == null || candidates.Count == 0)
            {
                return false;
            }

            long total = 0;
            foreach (ExtractionHostileExplorerDefinition candidate in candidates)
            {
                // Null candidates and weights below one add nothing to the total.
                total += Math.Max(0, candidate?.Weight ?? 0);
            }

            // NextDouble is below 1, so the roll is at most total minus one. With weights 3 and 1,
            // the total is 4 and the roll is 0 to 3.
            long roll = (long)(new Random(seed).NextDouble() * total);
            foreach (ExtractionHostileExplorerDefinition candidate in candidates)
            {
                if (candidate == null || candidate.Weight <= 0)
                {
                    continue;
                }

                roll -= candidate.Weight;
                // With weights 3 and 1, a roll of 2 goes to -1 and picks the first candidate. A
                // roll of 3 goes to 0, then -1, and picks the second.
                if (roll < 0)
                {
                    encounter = candidate;
                    return true;
                }
            }

            // Reached when no candidate has a positive weight: the total and the roll are both 0,
            // so nothing is picked.
            return false;
        }
    }
}
