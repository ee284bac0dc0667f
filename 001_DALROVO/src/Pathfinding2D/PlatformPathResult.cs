using UnityEngine;

namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// Outcome of a path request. RequestStarted is false when the request could not be searched
    /// at all (no graph, no start node); DeliveredStale marks a result that arrived for an
    /// outdated graph or request and was not committed.
    /// </summary>
    public readonly struct PlatformPathResult
    {
        public bool Success { get; }
        public bool RequestStarted { get; }
        public PlatformPathFailureReason FailureReason { get; }
        public PlatformPathCompletionKind CompletionKind { get; }
        public Vector3 Start { get; }
        public Vector3 OriginalTarget { get; }
        public Vector3 ResolvedTarget { get; }
        public Platform2DPath Path { get; }
        public bool DeliveredStale { get; }

        private PlatformPathResult(bool success, bool requestStarted, PlatformPathFailureReason failureReason,
            PlatformPathCompletionKind completionKind, Vector3 start, Vector3 originalTarget, Vector3 resolvedTarget,
            Platform2DPath path, bool deliveredStale)
        {
            Success = success;
            RequestStarted = requestStarted;
            FailureReason = failureReason;
            CompletionKind = completionKind;
            Start = start;
            OriginalTarget = originalTarget;
            ResolvedTarget = resolvedTarget;
            Path = path;
            DeliveredStale = deliveredStale;
        }

        public static PlatformPathResult Succeeded(Platform2DPath path, Vector3 originalTarget) =>
            new PlatformPathResult(true, true, PlatformPathFailureReason.None, path.CompletionKind, path.StartPosition,
                originalTarget, path.EndPosition, path, false);

        /// <summary>
        /// A failure of a search that ran counts as started; the reasons that stop a request
        /// before any search do not.
        /// </summary>
        public static PlatformPathResult Failed(PlatformPathFailureReason reason, Vector3 start, Vector3 originalTarget,
            Vector3 resolvedTarget, Platform2DPath path, bool deliveredStale = false)
        {
            bool started = reason == PlatformPathFailureReason.NoPath || reason == PlatformPathFailureReason.GenerationMismatch;
            return new PlatformPathResult(false, started, reason, PlatformPathCompletionKind.NoPath, start, originalTarget,
                resolvedTarget, path, deliveredStale);
        }
    }
}
