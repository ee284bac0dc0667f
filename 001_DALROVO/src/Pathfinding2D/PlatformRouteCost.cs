namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// Price of a route and what it is made of: walking distance, time in the air, and how many
    /// jumps, falls, drop-throughs and wall jumps it takes.
    /// </summary>
    public readonly struct PlatformRouteCost
    {
        public static readonly PlatformRouteCost Unreachable =
            new PlatformRouteCost(float.PositiveInfinity, 0f, 0f, 0, 0, 0, 0);

        public float Total { get; }
        public float WalkDistance { get; }
        public float AirTime { get; }
        public int JumpCount { get; }
        public int FallCount { get; }
        public int DropCount { get; }
        public int WallJumpCount { get; }

        public bool IsReachable => !float.IsInfinity(Total) && !float.IsNaN(Total);

        public PlatformRouteCost(float total, float walkDistance, float airTime, int jumpCount, int fallCount,
            int dropCount, int wallJumpCount)
        {
            Total = total;
            WalkDistance = walkDistance;
            AirTime = airTime;
            JumpCount = jumpCount;
            FallCount = fallCount;
            DropCount = dropCount;
            WallJumpCount = wallJumpCount;
        }

        public override string ToString() =>
            IsReachable ? $"{Total:F2} (walk {WalkDistance:F1}, air {AirTime:F2}s, j{JumpCount} f{FallCount} d{DropCount} w{WallJumpCount})" : "Unreachable";
    }
}
