namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// One search over a snapshot: from a source node to one or more target nodes, priced by a
    /// cost context. A positive deadline is a Stopwatch timestamp after which the search stops;
    /// with AllowPartialPath an unreachable target yields the route to the reachable node
    /// nearest to it.
    /// </summary>
    public sealed class PlatformSearchRequest
    {
        private readonly int[] targetNodeIds;

        public PlatformSearchGraphSnapshot Graph { get; }
        public long RequestRevision { get; }
        public int SourceNodeId { get; }
        public PlatformPathSearchCostContext CostContext { get; }
        public long DeadlineTimestamp { get; }
        public bool AllowPartialPath { get; }
        public int TargetCount => targetNodeIds.Length;

        public PlatformSearchRequest(PlatformSearchGraphSnapshot graph, long requestRevision, int sourceNodeId,
            int[] targetNodeIds, PlatformPathSearchCostContext costContext, bool allowPartialPath, long deadlineTimestamp = 0L)
        {
            Graph = graph;
            RequestRevision = requestRevision;
            SourceNodeId = sourceNodeId;
            this.targetNodeIds = targetNodeIds ?? System.Array.Empty<int>();
            CostContext = costContext;
            AllowPartialPath = allowPartialPath;
            DeadlineTimestamp = deadlineTimestamp;
        }

        public int GetTargetNodeId(int index) => targetNodeIds[index];
    }
}
