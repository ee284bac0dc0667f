using UnityEngine;

namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// A directed edge between two nodes. Walk links join neighbours on one surface; jump and
    /// wall jump links carry the launch velocity (VelocityY is the first velocity argument of the
    /// factories) and flight time; fall and drop links leave the surface without one.
    /// </summary>
    public sealed class PlatformLinkData
    {
        public int FromNodeId { get; }
        public int ToNodeId { get; }
        public PlatformLinkType LinkType { get; }
        public float Cost { get; }
        public float VelocityX { get; }
        public float VelocityY { get; }
        public float FlightTime { get; }
        public Vector2[] Trajectory { get; }
        public int FacingDirection { get; }
        public bool HasWallContactAnchor { get; }
        public float WallContactX { get; }

        private PlatformLinkData(int from, int to, PlatformLinkType type, float cost, float velocityY, float velocityX,
            float flightTime, Vector2[] trajectory, int facingDirection, bool hasWallContact, float wallContactX)
        {
            FromNodeId = from;
            ToNodeId = to;
            LinkType = type;
            Cost = Mathf.Max(0.01f, cost);
            VelocityY = velocityY;
            VelocityX = velocityX;
            FlightTime = flightTime;
            Trajectory = trajectory;
            FacingDirection = facingDirection;
            HasWallContactAnchor = hasWallContact;
            WallContactX = wallContactX;
        }

        public static PlatformLinkData CreateWalk(int from, int to, float distance, int facingDirection) =>
            new PlatformLinkData(from, to, PlatformLinkType.Walk, distance, 0f, 0f, 0f, null, facingDirection, false, 0f);

        /// <summary>
        /// Cost of a jump: the flight time in walking units plus a fixed take-off penalty, so a
        /// walk around is preferred when it is not much longer.
        /// </summary>
        public static PlatformLinkData CreateJump(int from, int to, float velocityY, float velocityX, float flightTime,
            Vector2[] trajectory) =>
            new PlatformLinkData(from, to, PlatformLinkType.Jump, JumpCost(velocityX, flightTime), velocityY, velocityX,
                flightTime, trajectory, velocityX > 0f ? 1 : velocityX < 0f ? -1 : 0, false, 0f);

        public static PlatformLinkData CreateWallTraversalJump(int from, int to, float velocityY, float velocityX,
            float flightTime, Vector2[] trajectory, int facingDirection, float wallContactX) =>
            new PlatformLinkData(from, to, PlatformLinkType.WallJump, JumpCost(velocityX, flightTime) + 1f, velocityY,
                velocityX, flightTime, trajectory, facingDirection, true, wallContactX);

        public static PlatformLinkData CreateFall(int from, int to, float distance, int facingDirection, bool dropThrough) =>
            new PlatformLinkData(from, to, dropThrough ? PlatformLinkType.DropThrough : PlatformLinkType.Fall,
                distance + (dropThrough ? 0.75f : 0.5f), 0f, 0f, 0f, null, facingDirection, false, 0f);

        private static float JumpCost(float velocityX, float flightTime) =>
            1f + Mathf.Max(Mathf.Abs(velocityX) * flightTime, flightTime * 2f);
    }
}
