using System;
using UnityEngine;

namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// Scan area, node placement and collision layers of a platform graph.
    /// </summary>
    [Serializable]
    public sealed class PlatformGraphConfig
    {
        public Vector2 ScanCenter = Vector2.zero;
        public Vector2 ScanSize = new Vector2(60f, 30f);
        public float NodeSpacing = 1f;
        public float EdgeInset = 0.3f;
        public float MinPlatformWidth = 0.5f;
        public bool UseDenseNodes;
        public float DenseNodeSpacing = 0.5f;
        public float SpatialGridCellSize = 4f;
        public LayerMask GroundLayer;
        public LayerMask OneWayPlatformLayer;
        public LayerMask ObstacleLayer;
        public float CharacterRadius = 0.3f;
        public float CharacterHeight = 1f;

        public LayerMask AllPlatformLayers => GroundLayer | OneWayPlatformLayer;

        /// <summary>
        /// Spacing actually used between surface nodes, never below 0.1.
        /// </summary>
        public float EffectiveNodeSpacing => Mathf.Max(0.1f, UseDenseNodes ? DenseNodeSpacing : NodeSpacing);
    }
}
