using UnityEngine;

namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// A node as the search sees it, in a graph snapshot.
    /// </summary>
    public readonly struct PlatformSearchNode
    {
        public int NodeId { get; }
        public Vector2 Position { get; }
        public int SurfaceGroupId { get; }
        public bool IsOneWay { get; }

        public PlatformSearchNode(int nodeId, Vector2 position, int surfaceGroupId, bool isOneWay)
        {
            NodeId = nodeId;
            Position = position;
            SurfaceGroupId = surfaceGroupId;
            IsOneWay = isOneWay;
        }
    }
}
