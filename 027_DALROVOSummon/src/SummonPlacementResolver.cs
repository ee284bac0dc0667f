/*
 * Finds a grounded spot near a desired position where a summon can be placed. Candidates lie on a
 * horizontal line through the desired position and are tried outward, alternating right and left.
 * Each candidate is projected down onto the configured ground layers, and the manager is asked
 * whether it is occupied. The first candidate that passes both checks is returned. Otherwise
 * TryResolve returns false with a default position.
 */
using UnityEngine;

namespace DALROVO.Summon
{
    internal static class SummonPlacementResolver
    {
        private const float MinimumCandidateStep = 0.5f;
        private const float MinimumProjectionHeight = 2f;
        private const float UpwardProjectionAllowance = 0.5f;

        internal static bool TryResolve(
            SummonManager manager,
            DALROVO.CoreSystem.Core owner,
            Vector3 desiredPosition,
            SummonSettings settings,
            SummonComponent ignoredSummon,
            out Vector3 resolvedPosition)
        {
            var separationRadius = Mathf.Max(0f, settings?.SeparationRadius ?? 0f);
            var searchRadius = Mathf.Max(0f, settings?.PlacementSearchRadius ?? 0f);
            // The step is at least 0.5 and twice the separation radius, so neighbouring candidates
            // sit one full separation diameter apart. Example: separation 0.4 and search radius 2
            // give a step of 0.8 and ceil(2 / 0.8) = 3 side steps, so indices 0..6 are tried.
            var candidateStep = Mathf.Max(MinimumCandidateStep, separationRadius * 2f);
            var sideStepCount = searchRadius > 0f ? Mathf.CeilToInt(searchRadius / candidateStep) : 0;
            for (int candidateIndex = 0; candidateIndex <= sideStepCount * 2; candidateIndex++)
            {
                var horizontalOffset = ResolveHorizontalOffset(candidateIndex, candidateStep);
                // In the example, the offsets ±2.4 exceed the search radius of 2 and are skipped.
                // The epsilon still accepts an offset that equals the radius up to rounding. With
                // a search radius of 0, only the desired position itself is tried.
                if (Mathf.Abs(horizontalOffset) > searchRadius + Mathf.Epsilon)
                {
                    continue;
                }

                var candidatePosition = desiredPosition + (Vector3.right * horizontalOffset);
                if (!TryProjectToGround(candidatePosition, settings, searchRadius, out var projectedPosition))
                {
                    continue;
                }

                if (manager.IsPlacementOccupied(owner, projectedPosition, separationRadius, ignoredSummon))
                {
                    continue;
                }

                resolvedPosition = projectedPosition;
                return true;
            }

            resolvedPosition = default;
            return false;
        }

        /// <summary>
        /// Maps an index to an offset: 0 gives 0, 1 gives +step, 2 gives -step, 3 gives +2·step, 4
        /// gives -2·step, and so on.
        /// </summary>
        private static float ResolveHorizontalOffset(int candidateIndex, float step)
        {
            if (candidateIndex == 0)
            {
                return 0f;
            }

            // Integer division makes indices 1 and 2 share rank 1, indices 3 and 4 share rank 2,
            // and so on; odd indices take the positive side.
            var rank = (candidateIndex + 1) / 2;
            var isPositive = (candidateIndex & 1) == 1;
            return isPositive ? rank * step : -rank * step;
        }

        private static bool TryProjectToGround(
            Vector3 candidate,
            SummonSettings settings,
            float searchRadius,
            out Vector3 projected)
        {
            projected = candidate;
            // With null settings or an empty layer mask, the candidate is accepted unchanged at
            // its original height.
            var groundLayers = settings != null ? settings.PlacementGroundLayers.value : 0;
            if (groundLayers == 0)
            {
                return true;
            }

            var maxSearchDistance = Mathf.Max(MinimumProjectionHeight, searchRadius);
            // The ray starts 0.5 above the candidate, so ground slightly above it is still found.
            // The ray length adds that 0.5 back, so the reach below the candidate is at least 2,
            // or the search radius if that is larger.
            var origin = (Vector2)candidate + (Vector2.up * UpwardProjectionAllowance);
            var hit = Physics2D.Raycast(
                origin,
                Vector2.down,
                maxSearchDistance + UpwardProjectionAllowance,
                groundLayers);
            if (hit.collider == null)
            {
                return false;
            }

            // Only the height is snapped to the hit point; x and z stay as the candidate had them.
            projected.y = hit.point.y;
            return true;
        }
    }
}
