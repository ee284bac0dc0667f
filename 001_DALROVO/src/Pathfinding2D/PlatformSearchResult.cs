/*
 * Holds a backend's answer to one search request: target results read by index, counts of expanded
 * nodes and of the open set's peak, and a Success flag. Success derives only from the failure
 * reason, so a successful result can still contain unreachable targets.
 */
namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// Result of one search request, stamped with the graph and backend that produced it.
    /// </summary>
    public sealed class PlatformSearchResult
    {
        private readonly PlatformSearchTargetResult[] targets;

        public long RequestRevision { get; }
        public long GraphIdentity { get; }
        public long GraphRevision { get; }
        public string BackendId { get; }
        public int BackendRevision { get; }
        public PlatformSearchFailureReason FailureReason { get; }
        public long ExpandedNodes { get; }
        public long OpenSetPeak { get; }
        public int TargetCount => targets.Length;
        public bool Success => FailureReason == PlatformSearchFailureReason.None;

        public PlatformSearchResult(long requestRevision, long graphIdentity, long graphRevision, string backendId,
            int backendRevision, PlatformSearchFailureReason failureReason, PlatformSearchTargetResult[] targetResults,
            long expandedNodes, long openSetPeak)
        {
            RequestRevision = requestRevision;
            GraphIdentity = graphIdentity;
            GraphRevision = graphRevision;
            BackendId = backendId;
            BackendRevision = backendRevision;
            FailureReason = failureReason;
            // A null array becomes empty, so TargetCount is 0 and GetTarget never reads a null
            // array.
            targets = targetResults ?? System.Array.Empty<PlatformSearchTargetResult>();
            ExpandedNodes = expandedNodes;
            OpenSetPeak = openSetPeak;
        }

        /// <summary>
        /// index must be below TargetCount.
        /// </summary>
        public PlatformSearchTargetResult GetTarget(int index) => targets[index];

        /// <summary>
        /// A null request or graph stamps zero for revision and identity; the result has no targets
        /// and zero statistics.
        /// </summary>
        public static PlatformSearchResult Failed(PlatformSearchRequest request, string backendId, int backendRevision,
            PlatformSearchFailureReason reason) =>
            new PlatformSearchResult(request?.RequestRevision ?? 0L, request?.Graph?.GraphIdentity ?? 0L,
                request?.Graph?.GraphRevision ?? 0L, backendId, backendRevision, reason, null, 0L, 0L);
    }
}
