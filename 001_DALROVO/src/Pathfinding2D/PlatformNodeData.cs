using UnityEngine;

namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// A standing point on a walkable surface. NodeId is the node's index in the generator's
    /// node list; SurfaceGroupId is the GroupId of the surface segment it stands on.
    /// </summary>
    public struct PlatformNodeData
    {
        public int NodeId;
        public Vector2 Position;
        public int SurfaceGroupId;
        public PlatformNodeType NodeType;
        public bool IsOneWay;
        /// <summary>
        /// Extra node placed where a jump or drop lands or takes off, not part of the regular
        /// spacing; such nodes are not taken as the physical end of a surface.
        /// </summary>
        public bool IsTransitionAnchor;
        public Collider2D PlatformCollider;

        public PlatformNodeData(int nodeId, Vector2 position, int surfaceGroupId, PlatformNodeType nodeType,
            bool isOneWay, Collider2D platformCollider, bool isTransitionAnchor = false)
        {
            NodeId = nodeId;
            Position = position;
            SurfaceGroupId = surfaceGroupId;
            NodeType = nodeType;
            IsOneWay = isOneWay;
            PlatformCollider = platformCollider;
            IsTransitionAnchor = isTransitionAnchor;
        }
    }
}
