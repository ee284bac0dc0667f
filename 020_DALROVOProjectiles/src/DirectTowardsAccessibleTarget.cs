/*
 * Steers a projectile toward a target by turning its rigidbody at a capped rate on each physics
 * step. On enable it chooses either the owner or the result of DetermineTarget and caches that
 * core's DamageReceiver as the aim point. It can also snap its rotation toward the target at once.
 * Update drops targets already damaged or inactive, can search again every 0.1 time units, and
 * disables the projectile as configured. FixedUpdate applies the turn. Both stop while damage is
 * off or the time scale is zero.
 */
using UnityEngine.Scripting.APIUpdating;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace DALROVO.Projectiles
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    
    public class DirectTowardsAccessibleTarget : ComponentModifier<DirectTowardsAccessibleTargetData>
    {
        private Transform target;
        private DALROVO.CoreSystem.DamageReceiver targetDR;
        private float rotationSpeed;
        private float rotationElapsedTime;
        /// <summary>
        /// Counts down between searches. When it reaches zero or below, a search runs and the timer
        /// resets to 0.1.
        /// </summary>
        private float searchTimer;

        protected override void HandleEnable()
        {
            rotationSpeed = data.StartRotSpeed;
            rotationElapsedTime = 0f;

            target = data.ToOwner ? core.transform : DetermineTarget();
            GetPosition();

            // A manually set launch direction takes precedence over snapping.
            if (data.SnapToTargetOnStart && !projectile.HasManualLaunchDirection && target && targetDR)
            {
                Vector2 direction = ((Vector2)targetDR.Position - (Vector2)transform.position).normalized;
                float angle = Mathf.Atan2(direction.y, direction.x) * Mathf.Rad2Deg;
                projectile.RB.MoveRotation(angle);
            }
        }
        
        protected override void HandleDisable()
        {
            if (projectile && projectile.RB && !projectile.IsStuck)
            {
                // Spin left over from steering is cleared on disable, except while stuck.
                projectile.RB.angularVelocity = 0;
            }
        }

        private float GetDomainSpeed()
        {
            return projectile ? projectile.EffectiveTimeScale : 1f;
        }

        private void GetPosition()
        {
            if (!target)
            {
                targetDR = null;
                return;
            }

            // The owner target uses the owning core directly instead of resolving it from the
            // transform.
            Core targetCore = data.ToOwner ? core : PhysicUtilities.GetCore(target);
            if (!targetCore)
            {
                targetDR = null;
                return;
            }

            if (targetCore.TryGetCoreComponent(out DALROVO.CoreSystem.DamageReceiver receiver))
            {
                targetDR = receiver;
            }
            else
            {
                targetDR = null;
                Debug.LogWarning("DamageReceiver null");
            }
        }

        private void Update()
        {
            if (!canDamage) return;

            float speed = GetDomainSpeed();
            if (speed <= 0f) return;

            ValidateCurrentTarget();

            if (data.UpdateTargetContinuously && !target)
            {
                searchTimer -= ProjectileDeltaTime;
                if (searchTimer <= 0f)
                {
                    searchTimer = 0.1f;
                    target = DetermineTarget();
                    GetPosition();
                }
            }

            if (target && !target.gameObject.activeInHierarchy)
            {
                projectile.Disable();
            }

            if (data.DisableWhenNoTarget && !target)
            {
                projectile.Disable();
            }
        }

        private void FixedUpdate()
        {
            if (!canDamage) return;

            float speed = GetDomainSpeed();
            if (speed <= 0f) return;

            ApplyRotation(ProjectileFixedDeltaTime);
        }

        private void ApplyRotation(float dt)
        {
            if (!target)
            {
                projectile.RB.angularVelocity = 0f;
                return;
            }
            
            // The curve is evaluated at steering time that advances only in FixedUpdate while the
            // time scale is positive, so pauses also freeze the curve.
            float currentSpeed = data.UseRotationSpeedCurve && data.rotationSpeedCurve != null
                ? data.rotationSpeedCurve.Evaluate(rotationElapsedTime)
                : rotationSpeed;
            rotationElapsedTime += dt;

            // A speed of zero or below turns steering off and stops any spin.
            if (currentSpeed <= 0f)
            {
                projectile.RB.angularVelocity = 0f;
                return;
            }

            if (!targetDR)
            {
                return;
            }

            Vector2 targetDir = ((Vector2)targetDR.Position - (Vector2)transform.position).normalized;
            float angle = Vector2.SignedAngle(transform.right, targetDir);

            // The per-step turn is capped at speed × dt. At 360 and dt 0.02 the cap is 7.2°, so a
            // 30° error takes several steps to close.
            float maxStep = currentSpeed * dt;
            angle = Mathf.Clamp(angle, -maxStep, maxStep);

            float newAngle = projectile.RB.rotation + angle;
            projectile.RB.MoveRotation(newAngle);
        }

        private void ValidateCurrentTarget()
        {
            if (!target) return;

            // A target already in the damage list is dropped, so a continuous search can move on
            // to a new one.
            if (projectile.DamageList.Contains(target) || !target.gameObject.activeInHierarchy)
            {
                target = null;
                targetDR = null;
            }
        }
    }
}
