namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// Where a node sits on its surface: at the left or right end, or in between.
    /// </summary>
    public enum PlatformNodeType
    {
        Surface,
        EdgeLeft,
        EdgeRight,
    }
}
