namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// Whether a path object holds a route. Success is another name for Found.
    /// </summary>
    public enum PathStatus
    {
        None,
        Found,
        Success = Found,
        Partial,
        NotFound,
    }
}
