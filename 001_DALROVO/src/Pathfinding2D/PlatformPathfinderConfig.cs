using System;
using UnityEngine;

namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// Tolerances of path following and endpoint resolution.
    /// </summary>
    [Serializable]
    public sealed class PlatformPathfinderConfig
    {
        /// <summary>
        /// Horizontal distance at which a walk target counts as reached.
        /// </summary>
        public float ArriveDistance = 0.25f;
        /// <summary>
        /// Height difference within which a position counts as standing on a surface.
        /// </summary>
        public float WalkCommandVerticalTolerance = 0.35f;
        /// <summary>
        /// Farthest a start position may be from the node it starts from.
        /// </summary>
        public float MaxStartNodeDistance = 2.5f;
        /// <summary>
        /// How far a follower may stray from its route before it should re-plan; zero leaves the
        /// choice to the follower.
        /// </summary>
        public float PathDeviationThreshold = 3f;
        /// <summary>
        /// Search time limit in milliseconds; zero means none.
        /// </summary>
        public float SearchBudgetMilliseconds;
    }
}
