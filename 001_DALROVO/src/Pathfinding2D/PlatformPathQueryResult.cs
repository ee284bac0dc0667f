namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// A finished path query, not yet committed: the pathfinder commits it only while its
    /// request and graph revision are still the current ones.
    /// </summary>
    public sealed class PlatformPathQueryResult
    {
        public long RequestRevision { get; }
        public long GraphRevision { get; }
        public PlatformPathResult PathResult { get; }

        public PlatformPathQueryResult(long requestRevision, long graphRevision, PlatformPathResult pathResult)
        {
            RequestRevision = requestRevision;
            GraphRevision = graphRevision;
            PathResult = pathResult;
        }
    }
}
