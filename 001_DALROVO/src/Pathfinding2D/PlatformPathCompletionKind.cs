namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// How far a path or route gets. The pathfinder reports ReachedGoal, BestReachablePrefix
    /// (the goal is unreachable and the path ends at the reachable node nearest to it) and
    /// NoPath; route evaluation reports ReachedGoal or NoRoute. The other values are phases
    /// that consumers track themselves.
    /// </summary>
    public enum PlatformPathCompletionKind
    {
        None,
        ReachedGoal,
        BestReachablePrefix,
        BlockedPrefix,
        Partial,
        FailedPartialBestEffort,
        NoPath,
        NoRoute,
        NavigatingToCirclingPlane,
        ReachedCirclingPlane,
        Observation,
        Arrival,
    }
}
