/*
 * Tests the projectile's hitbox for hits by box-casting it along transform.right against the parry
 * layer plus the projectile's damageable layers. Hits are queued for HitboxUpdater. When
 * DisableWhenHits is set, any hit instead disables the projectile and queues nothing. A check runs
 * on enable unless suppressed or projectile time is paused. After that, FixedUpdate checks once
 * CheckDuration of projectile fixed time has accumulated: every step when CheckDuration is zero,
 * and never when it is negative. Recallable projectiles whose recall currently owns movement are
 * not checked.
 */
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class Hitbox : ProjectileComponent<HitboxData>
    {
        LayerMask layers => CollisionSenses.ParryLayer | projectile.WhatCanDamage;
        float timeSinceLastCheck;
        float checkDuration;
        protected override void HandleEnable()
        {
            checkDuration = data.CheckDuration;
            if (!data.DontCheckOnEnable && ProjectileTimeScale > 0f) CheckHits();
        }
        void FixedUpdate()
        {
            if (checkDuration < 0f || projectile.isDisable) return;
            if (ProjectileTimeScale <= 0f) return;
            // Accumulates scaled fixed time, so a slowed projectile checks less often in real
            // time.
            timeSinceLastCheck += ProjectileFixedDeltaTime;
            if (checkDuration == 0f || timeSinceLastCheck >= checkDuration)
            {
                CheckHits();
                timeSinceLastCheck = 0f;
            }
        }
        void CheckHits()
        {
            if (TryGetComponent(out RecallableProjectile recallable) && recallable.OwnsMovement) return;
            if (!canDamage || projectile.isDisable)
                return;

            // The cast sweeps the distance the rigidbody covers in one physics step, so ground
            // passed between checks is tested; without compensation it is a static overlap.
            float stepDistance = data.CompensateForVelocity ? ProjectilePhysicsStepDistance(projectile.RB) : 0f;
            GetWorldBox(out var megaPos, out var size);
            Vector2 dir = transform.right;
            RaycastHit2D[] hits = DALROVO.Utilities.PhysicUtilities.BoxCastHits(megaPos, size,
                transform.rotation.eulerAngles.z, dir, stepDistance, layers, out int count);
            if (count == 0)
            {
                return;
            }

            if (data.DisableWhenHits) {
                projectile.Disable();
                return;
            }
            HitboxUpdater.EnqueueHit(projectile, hits, count, dir);
        }

        void OnDrawGizmos()
        {
            if (data == null) return;
            GetWorldBox(out var megaPos, out var size);
            Gizmos.color = Color.green;
            Gizmos.matrix = Matrix4x4.TRS(megaPos, transform.rotation, Vector3.one);
            Gizmos.DrawWireCube(Vector3.zero, size);
        }
        void GetWorldBox(out Vector2 center, out Vector2 size)
        {
            // A magic-circle dynamic scale, when present, resizes the box and optionally its
            // offset.
            if (projectile && projectile.TryGetDynamicScale(ProjectileDynamicScaleTargets.MagicCircle,
                out float scale, out bool useOffset))
            {
                data.GetWorldBox(transform, scale, useOffset, out center, out size);
                return;
            }
            data.GetWorldBox(transform, out center, out size);
        }
    }
}
