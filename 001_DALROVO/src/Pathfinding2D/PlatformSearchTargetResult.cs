namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// The search's answer for one target: the node the route ends on (the target itself, or
    /// the reachable node nearest to it for a partial route), its cost and its link ids in order.
    /// </summary>
    public readonly struct PlatformSearchTargetResult
    {
        public int RequestedTargetNodeId { get; }
        public int ResolvedTargetNodeId { get; }
        public bool IsReachable { get; }
        public bool IsPartial { get; }
        public float Cost { get; }
        public int[] LinkIds { get; }

        public PlatformSearchTargetResult(int requestedTargetNodeId, int resolvedTargetNodeId, bool isReachable,
            bool isPartial, float cost, int[] linkIds)
        {
            RequestedTargetNodeId = requestedTargetNodeId;
            ResolvedTargetNodeId = resolvedTargetNodeId;
            IsReachable = isReachable;
            IsPartial = isPartial;
            Cost = cost;
            LinkIds = linkIds ?? System.Array.Empty<int>();
        }

        public bool HasRoute => IsReachable || IsPartial;
    }
}
