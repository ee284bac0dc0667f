/*
 * Spins a projectile about its z axis at a set angular speed, in Update or FixedUpdate as
 * configured, and can shape the speed over time with a curve. The direction is fixed on enable,
 * and a hit can set the speed to zero until the next enable.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class RotateProjectile : ProjectileComponent<RotateProjectileData>
    {
        float baseSpeed;            // deg/s 符号决定方向
        float elapsed;
        float invDuration;
        bool stopOnHit => data.StopWhenHit;

        protected override void HandleEnable()
        {
            // Clockwise maps to a negative z rotation; unless NotInvert is set, a left-facing
            // projectile flips it, so Clockwise with right.x < 0 gives dir = +1.
            var dir = data.Clockwise ? -1f : 1f;
            if (!data.NotInvert)
            {
                if (transform.right.x < 0)
                    dir *= -1;
            }
            baseSpeed = Mathf.Abs(data.AngularSpeed) * dir;
            if (stopOnHit)
                SubjectEvent<ProjectileOnHitEvent, Projectile, ProjectileHitContext>.Register(projectile, HandleHit);

            elapsed = 0f;
            // invDuration stays 0 when the curve is off or Duration is not positive, and then
            // Rotate skips the curve.
            invDuration = data.UseCurve && data.Duration > 0f ? 1f / data.Duration : 0f;
        }

        protected override void HandleDisable()
        {
            if (stopOnHit)
                SubjectEvent<ProjectileOnHitEvent, Projectile, ProjectileHitContext>.Unregister(projectile, HandleHit);
        }

        void Update()
        {
            if (data.UseFixedUpdate) return;
            Rotate(ProjectileDeltaTime);
        }

        void FixedUpdate()
        {
            if (!data.UseFixedUpdate) return;
            Rotate(ProjectileFixedDeltaTime);
        }

        void Rotate(float dt)
        {
            if (!data.ApplyContinuously || baseSpeed == 0f || dt <= 0f) return;

            float speed = baseSpeed;
            if (data.UseCurve && invDuration > 0f)
            {
                // p runs from 0 to 1 over Duration and then holds at 1, so the curve's end value
                // applies after that.
                float p = Mathf.Clamp01(elapsed * invDuration);
                speed *= data.AngularCurve.Evaluate(p);
                elapsed += dt;
            }
            transform.Rotate(Vector3.forward, speed * dt);
        }

        void HandleHit(ProjectileHitContext _) => baseSpeed = 0f;
    }
}
