/*
 * Reasons a path or route request fails; PlatformPathResult.Failed counts only NoPath and
 * GenerationMismatch as failures of a started search.
 */
namespace TelnoLio.Pathfinding2D
{
    public enum PlatformPathFailureReason
    {
        None,
        PathfinderUnavailable,
        GraphNotReady,
        InvalidRequest,
        StartNodeNotFound,
        TargetNodeNotFound,
        NoPath,
        GenerationMismatch,
        BudgetExceeded,
        NoOneWayLandingBand,
        NoTargetLandingSpan,
        NoUsableFallPlanes,
        NoJumpClimb,
        NoFallAuthority,
    }
}
