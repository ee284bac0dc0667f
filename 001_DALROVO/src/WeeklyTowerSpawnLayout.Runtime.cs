/*
 * Builds a seeded set of spread-out positions inside a rectangle using best-candidate sampling. A
 * Pcg32 generator draws candidates on an integer grid from 0 to 10000 that keeps a margin from the
 * edges. For each new point, the candidate whose nearest neighbour or edge is furthest away wins.
 * All choices use integer math on that grid, and the chosen points are mapped to world floats only
 * at the end.
 */
using System;
using System.Collections.Generic;
using DALROVO.Utilities.BlueprintV2;
using UnityEngine;

namespace DALROVO
{
    /// <summary>Versioned bounded spread used by weekly-tower seed anchors and battle placements.</summary>
    public static class WeeklyTowerSpawnLayout
    {
        /// <summary>
        /// Generate accepts only this version; any change to the constants or the scoring would
        /// give different layouts for the same seeds.
        /// </summary>
        public const int CurrentVersion = 1;

        private const int NormalizedMax = 10000;
        private const int NormalizedMargin = 400;
        private const int CandidatesPerPoint = 32;
        /// <summary>
        /// Fixed stream value passed to Pcg32 together with the seed.
        /// </summary>
        private const ulong Sequence = 0x5745454B544F5745UL;

        public static IReadOnlyList<Vector2> Generate(Rect area, int count, uint seed, int version = CurrentVersion)
        {
            if (version != CurrentVersion)
                throw new ArgumentOutOfRangeException(nameof(version), version, "Unsupported weekly tower spawn layout version.");
            if (count <= 0)
                throw new ArgumentOutOfRangeException(nameof(count));
            if (area.width <= 0f || area.height <= 0f ||
                float.IsNaN(area.width) || float.IsInfinity(area.width) ||
                float.IsNaN(area.height) || float.IsInfinity(area.height))
                throw new ArgumentException("Weekly tower spawn area must have finite positive dimensions.", nameof(area));

            // Area size in thousandths of a unit, clamped to 1..100000, so a width of 12.5 becomes
            // 12500 and anything above 100 units is treated as 100.
            int metricWidth = Mathf.Clamp(Mathf.RoundToInt(Mathf.Abs(area.width) * 1000f), 1, 100000);
            int metricHeight = Mathf.Clamp(Mathf.RoundToInt(Mathf.Abs(area.height) * 1000f), 1, 100000);
            var random = new Pcg32(seed, Sequence);
            var normalizedPoints = new List<NormalizedPoint>(count);
            // This gives 9201 values per axis, so candidates lie in 400..9600 provided NextInt(n)
            // returns 0..n-1.
            int driftRange = NormalizedMax - NormalizedMargin * 2 + 1;

            for (int pointIndex = 0; pointIndex < count; pointIndex++)
            {
                NormalizedPoint best = default;
                long bestScore = long.MinValue;
                for (int candidate = 0; candidate < CandidatesPerPoint; candidate++)
                {
                    var point = new NormalizedPoint(
                        NormalizedMargin + random.NextInt(driftRange),
                        NormalizedMargin + random.NextInt(driftRange));
                    long score = Score(point, normalizedPoints, metricWidth, metricHeight);
                    // Strict comparison keeps the first of several equal-scoring candidates; for
                    // the first point no other points exist, so only edge distance decides.
                    if (score > bestScore)
                    {
                        best = point;
                        bestScore = score;
                    }
                }

                // Every candidate takes two draws, so each point uses 64 draws whichever candidate
                // wins.
                normalizedPoints.Add(best);
            }

            var result = new List<Vector2>(count);
            foreach (var point in normalizedPoints)
            {
                // Grid values map linearly onto xMin..xMax, so X=5000 lands at the rectangle's
                // centre.
                float x = Mathf.Lerp(area.xMin, area.xMax, point.X / (float)NormalizedMax);
                float y = Mathf.Lerp(area.yMin, area.yMax, point.Y / (float)NormalizedMax);
                result.Add(new Vector2(x, y));
            }

            return result;
        }

        private static long Score(NormalizedPoint candidate, IReadOnlyList<NormalizedPoint> existing, int metricWidth, int metricHeight)
        {
            long minimumDistanceSq = long.MaxValue;
            foreach (var other in existing)
            {
                // Differences are scaled to the metric size so that distances follow the real
                // aspect ratio; long is needed because the summed squares can reach about 1.7e10.
                long deltaX = (long)(candidate.X - other.X) * metricWidth / NormalizedMax;
                long deltaY = (long)(candidate.Y - other.Y) * metricHeight / NormalizedMax;
                long distanceSq = deltaX * deltaX + deltaY * deltaY;
                if (distanceSq < minimumDistanceSq)
                    minimumDistanceSq = distanceSq;
            }

            long edgeWidth = Math.Min(candidate.X, NormalizedMax - candidate.X) * (long)metricWidth / NormalizedMax;
            long edgeHeight = Math.Min(candidate.Y, NormalizedMax - candidate.Y) * (long)metricHeight / NormalizedMax;
            long edgeDistance = Math.Min(edgeWidth, edgeHeight);
            // Multiplying by 4 makes an edge at distance e count like a neighbour at 2e; a
            // candidate 300 from its nearest point and 100 from an edge scores min(90000, 40000) =
            // 40000.
            long edgeScoreSq = edgeDistance * edgeDistance * 4L;

            // With no earlier points, minimumDistanceSq stays at long.MaxValue, so the edge term
            // alone sets the score.
            return Math.Min(minimumDistanceSq, edgeScoreSq);
        }

        private readonly struct NormalizedPoint
        {
            public NormalizedPoint(int x, int y)
            {
                X = x;
                Y = y;
            }

            public int X { get; }
            public int Y { get; }
        }
    }
}
