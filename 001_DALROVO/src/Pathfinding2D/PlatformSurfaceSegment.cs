using UnityEngine;

namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// A continuous walkable stretch on top of one collider, from MinX to MaxX at height Y, with
    /// standing room above it.
    /// </summary>
    public sealed class PlatformSurfaceSegment
    {
        public int GroupId { get; }
        public float Y { get; }
        public float MinX { get; }
        public float MaxX { get; }
        public bool IsOneWay { get; }
        public Collider2D Collider { get; }
        public float Width => MaxX - MinX;

        public PlatformSurfaceSegment(int groupId, float y, float minX, float maxX, bool isOneWay, Collider2D collider)
        {
            GroupId = groupId;
            Y = y;
            MinX = minX;
            MaxX = maxX;
            IsOneWay = isOneWay;
            Collider = collider;
        }

        public bool ContainsX(float x, float tolerance) => x >= MinX - tolerance && x <= MaxX + tolerance;

        public override string ToString() => $"#{GroupId}[{MinX:F2}..{MaxX:F2}]@{Y:F2}{(IsOneWay ? " oneway" : string.Empty)}";
    }
}
