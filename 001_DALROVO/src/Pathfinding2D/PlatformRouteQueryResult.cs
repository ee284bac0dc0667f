/*
 * Carries the outcome of pricing one route: success, completion kind, failure reason, cost, the
 * requested and the resolved target, and a text detail.
 */
using UnityEngine;

namespace TelnoLio.Pathfinding2D
{
    public readonly struct PlatformRouteQueryResult
    {
        public bool Success { get; }
        public PlatformPathCompletionKind CompletionKind { get; }
        public PlatformPathFailureReason FailureReason { get; }
        public PlatformRouteCost Cost { get; }
        public Vector2 Target { get; }
        public Vector2 ResolvedTarget { get; }
        public string Detail { get; }

        public PlatformRouteQueryResult(bool success, PlatformPathCompletionKind completionKind,
            PlatformPathFailureReason failureReason, PlatformRouteCost cost, Vector2 target, Vector2 resolvedTarget, string detail)
        {
            Success = success;
            CompletionKind = completionKind;
            FailureReason = failureReason;
            Cost = cost;
            Target = target;
            ResolvedTarget = resolvedTarget;
            // Detail is never null, so it can be printed or joined without a check.
            Detail = detail ?? string.Empty;
        }

        /// <summary>
        /// A failure reports NoRoute and the unreachable cost, whose infinite total makes
        /// IsReachable false, and gives the requested target as both targets.
        /// </summary>
        public static PlatformRouteQueryResult Failed(PlatformPathFailureReason reason, Vector2 target, string detail) =>
            new PlatformRouteQueryResult(false, PlatformPathCompletionKind.NoRoute, reason, PlatformRouteCost.Unreachable,
                target, target, detail);
    }
}
