using UnityEngine;

namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// Moves a target straight down onto the first platform below it, so a path can end on
    /// walkable ground; a target with no platform within the distance stays where it is.
    /// </summary>
    public static class PlatformTargetProjection
    {
        private const float StartAbove = 0.1f;

        public static Vector3 ProjectTargetToGround(Vector3 target, LayerMask platformMask, float maxDistance = 10f)
        {
            RaycastHit2D hit = Physics2D.Raycast(new Vector2(target.x, target.y + StartAbove), Vector2.down,
                Mathf.Max(0f, maxDistance) + StartAbove, platformMask);
            return hit ? new Vector3(target.x, hit.point.y, target.z) : target;
        }
    }
}
