/*
 * Turns a boss's raw health into a segmented bar. Health is cut into fixed-size segments, and the
 * code counts the segments that still hold health. It reports the top segment's partial value and
 * capacity so Fill01 can drive a single bar image. Invalid input yields a default state whose
 * IsSegmented is false and whose Fill01 is 0.
 */
using UnityEngine;

namespace DALROVO
{
    internal readonly struct BossHealthSegmentState
    {
        internal BossHealthSegmentState(
            bool isSegmented,
            int maxSegments,
            int currentSegments,
            float segmentValue,
            float segmentCapacity)
        {
            IsSegmented = isSegmented;
            MaxSegments = maxSegments;
            CurrentSegments = currentSegments;
            SegmentValue = segmentValue;
            SegmentCapacity = segmentCapacity;
        }

        internal bool IsSegmented { get; }
        internal int MaxSegments { get; }
        internal int CurrentSegments { get; }
        internal float SegmentValue { get; }
        internal float SegmentCapacity { get; }
        /// <summary>
        /// Capacity is zero in the default state, so the guard yields 0 there instead of dividing
        /// by zero.
        /// </summary>
        internal float Fill01 => SegmentCapacity > 0f ? Mathf.Clamp01(SegmentValue / SegmentCapacity) : 0f;
    }

    internal static class BossHealthSegmentCalculator
    {
        internal static BossHealthSegmentState Calculate(
            float currentHealth,
            float maxHealth,
            float threshold,
            float healthPerSegment)
        {
            // The threshold only takes part in this validation: maxHealth must exceed it or no
            // segments are built.
            if (!IsFinite(maxHealth) || !IsFinite(threshold) || !IsFinite(healthPerSegment) ||
                maxHealth <= 0f || maxHealth <= threshold || healthPerSegment <= 0f)
            {
                return default;
            }

            float maxSegmentsFloat = Mathf.Ceil(maxHealth / healthPerSegment);
            if (!IsFinite(maxSegmentsFloat) || maxSegmentsFloat > int.MaxValue)
            {
                return default;
            }

            int maxSegments = Mathf.Max(1, Mathf.CeilToInt(maxSegmentsFloat));
            float boundedHealth = IsFinite(currentHealth)
                ? Mathf.Clamp(currentHealth, 0f, maxHealth)
                : 0f;
            int currentSegments = boundedHealth > 0f
                ? Mathf.CeilToInt(boundedHealth / healthPerSegment)
                : 0;

            if (currentSegments == 0)
            {
                return new BossHealthSegmentState(true, maxSegments, 0, 0f, healthPerSegment);
            }

            // Only the top segment can be short. With maxHealth 250 and 100 per segment there are
            // 3 segments and the last holds 50. Health 230 then gives value 30 of 50 (fill 0.6),
            // while health 150 gives 50 of 100.
            float topCapacity = currentSegments == maxSegments
                ? maxHealth - (maxSegments - 1) * healthPerSegment
                : healthPerSegment;
            if (topCapacity <= 0f)
            {
                return default;
            }

            float segmentsBefore = (currentSegments - 1) * healthPerSegment;
            float segmentValue = boundedHealth - segmentsBefore;
            return new BossHealthSegmentState(
                true,
                maxSegments,
                currentSegments,
                Mathf.Clamp(segmentValue, 0f, topCapacity),
                topCapacity);
        }

        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);
    }
}
