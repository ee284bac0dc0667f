/*
 * Holds the hitbox rect relative to the projectile and turns it into a world center and size. The
 * rect offset is rotated onto the transform's right and up axes. The second overload first scales
 * the rect through ProjectileDynamicScaleUtility.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    [System.Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class HitboxData : ProjectileComponentData<Hitbox>
    {
        [field: SerializeField] public Rect Hitbox { get; private set; }
        [field: SerializeField] public bool DontCheckOnEnable { get; private set; }
        [field: SerializeField] public float CheckDuration { get; private set; }
        [field: SerializeField, Tooltip("检测到直接关闭，不触发events")] public bool DisableWhenHits { get; private set; }
        [field: SerializeField] public bool CompensateForVelocity { get; private set; } = true;

        public void GetWorldBox(Transform transform, out Vector2 center, out Vector2 size)
        {
            // right and up are unit vectors, so transform scale affects neither offset nor size;
            // callers pass the rotation angle to the cast separately.
            Vector3 rotatedOffset = transform.right * Hitbox.position.x + transform.up * Hitbox.position.y; 
            center = transform.position + rotatedOffset;
            size = Hitbox.size;
        }

        public void GetWorldBox(Transform transform, float scale, bool scaleOffset,
            out Vector2 center, out Vector2 size)
        {
            Rect scaled = ProjectileDynamicScaleUtility.ScaleRect(Hitbox, scale, scaleOffset);
            Vector3 rotatedOffset = transform.right * scaled.position.x +
                transform.up * scaled.position.y;
            center = transform.position + rotatedOffset;
            size = scaled.size;
        }
    }
}
