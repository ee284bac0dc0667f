using UnityEngine;

namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// A route to price without following it. ProjectTargetToGround drops the target onto the
    /// surface below it first; a reverse pass prices the way back, from target to start.
    /// </summary>
    public readonly struct PlatformRouteQuery
    {
        public Vector2 Start { get; }
        public Vector2 Target { get; }
        public bool ProjectTargetToGround { get; }
        public bool IsReversePass { get; }

        public PlatformRouteQuery(Vector2 start, Vector2 target, bool projectTargetToGround, bool isReversePass)
        {
            Start = start;
            Target = target;
            ProjectTargetToGround = projectTargetToGround;
            IsReversePass = isReversePass;
        }
    }
}
