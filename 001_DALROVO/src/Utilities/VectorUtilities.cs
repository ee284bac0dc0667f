using UnityEngine;

namespace DALROVO.Utilities
{
    /// <summary>
    /// Offsets and angles authored for a right-facing owner: a negative facing mirrors them across the vertical axis.
    /// </summary>
    public static class VectorUtilities
    {
        public static Vector3 PosFromOffSet(this Vector3 position, Vector3 offset, float facingDirection)
        {
            float x = facingDirection < 0f ? -offset.x : offset.x;
            return new Vector3(position.x + x, position.y + offset.y, position.z + offset.z);
        }

        public static Vector3 PosFromOffSet(this Vector3 position, Vector2 offset, float facingDirection)
        {
            return PosFromOffSet(position, (Vector3)offset, facingDirection);
        }

        /// <summary>Degrees from the facing side's horizontal; a zero facing counts as facing right.</summary>
        public static float AngleFromVector2(this Vector2 direction, float facingDirection = 1f)
        {
            float x = facingDirection < 0f ? -direction.x : direction.x;
            return Mathf.Atan2(direction.y, x) * Mathf.Rad2Deg;
        }

        public static Vector2 Vector2FromAngle(float degrees)
        {
            float radians = degrees * Mathf.Deg2Rad;
            return new Vector2(Mathf.Cos(radians), Mathf.Sin(radians));
        }
    }
}
