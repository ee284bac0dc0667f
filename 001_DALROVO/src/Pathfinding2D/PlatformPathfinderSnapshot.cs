namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// Text view of a pathfinder's state for diagnostics.
    /// </summary>
    public readonly struct PlatformPathfinderSnapshot
    {
        public string CommandDebug { get; }
        public string SurfaceSegmentDebug { get; }

        public PlatformPathfinderSnapshot(string commandDebug, string surfaceSegmentDebug)
        {
            CommandDebug = commandDebug;
            SurfaceSegmentDebug = surfaceSegmentDebug;
        }
    }
}
