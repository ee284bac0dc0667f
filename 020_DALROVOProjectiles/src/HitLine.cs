/*
 * Each physics step, casts a ray from the projectile along its right axis for the distance it
 * moves that step, and queues any hits with HitboxUpdater. Casting pauses while a
 * RecallableProjectile owns movement, while the projectile is stuck, or when its step time is not
 * positive.
 */
using DALROVO.Utilities;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using DALROVO.CoreSystem;

namespace DALROVO.Projectiles
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class HitLine : ProjectileComponent<HitLineData>
    {

        /// <summary>
        /// The layers chosen in the data are widened with both platform layers, so the ray also
        /// stops on ground and air platforms.
        /// </summary>
        private LayerMask layers => data.LayerMask | CollisionSenses.PlatformLayer | CollisionSenses.AirPlatformLayer;

        private void FixedUpdate()
        {
            CheckHits();
        }

        private void CheckHits()
        {
            if (TryGetComponent<RecallableProjectile>(out var recallable) && recallable.OwnsMovement) return;
            if (isStuck) return;
            float fixedDeltaTime = ProjectileFixedDeltaTime;
            if (fixedDeltaTime <= 0f) return;

            float distance = ProjectilePhysicsStepDistance(rb);
            Vector2 direction = transform.right;
            // The step distance is floored at 0.1, so slow or stopped projectiles still probe a
            // short way ahead.
            var results = PhysicUtilities.RayHits(transform.position, direction, distance > 0.1f ? distance : 0.1f, layers, out int resultCount);
            if (resultCount == 0)
            {
                return;
            }

            HitboxUpdater.EnqueueHit(projectile, results, resultCount, direction);
        }
    }
}
