/*
 * Wraps the runtime object that triggered an ability and exposes position and velocity only when
 * that object is a live projectile.
 */
using DALROVO.Projectiles;
using UnityEngine;

namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// 传递给 Ability Hook / Trigger 的轻量上下文。
    /// Source 可以是 Projectile、Core、SkillDataSO 等任意运行时对象。
    /// </summary>
    public readonly struct AbilityTriggerContext
    {
        public readonly object Source;

        /// <summary>
        /// Default instance with a null Source, so HasSource is false.
        /// </summary>
        public static readonly AbilityTriggerContext Empty = default;

        public AbilityTriggerContext(object source)
        {
            Source = source;
        }

        public Projectile SourceProjectile => Source as Projectile;

        public Vector3? SourcePosition
        {
            get
            {
                var projectile = Source as Projectile;
                // Unity's bool conversion also treats a destroyed projectile as absent; a
                // non-projectile source gives null.
                return projectile && projectile != null ? projectile.transform.position : (Vector3?)null;
            }
        }

        public Vector2? SourceVelocity
        {
            get
            {
                var projectile = Source as Projectile;
                // Velocity also needs the projectile's RB to be present.
                return projectile && projectile != null && projectile.RB != null
                    ? projectile.RB.velocity
                    : (Vector2?)null;
            }
        }

        public bool HasSource => Source != null;

        public Vector3 GetPosition(Vector3 fallback, bool useSourcePosition)
        {
            // The fallback is used when the flag is off or the source is not a live projectile.
            return useSourcePosition && SourcePosition.HasValue ? SourcePosition.Value : fallback;
        }
    }
}
