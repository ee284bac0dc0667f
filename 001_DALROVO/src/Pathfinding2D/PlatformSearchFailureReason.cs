namespace TelnoLio.Pathfinding2D
{
    public enum PlatformSearchFailureReason
    {
        None,
        InvalidRequest,
        GraphNotPrepared,
        NoPath,
        DeadlineExceeded,
        Cancelled,
    }
}
