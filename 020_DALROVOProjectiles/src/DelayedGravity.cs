using DALROVO.Utilities.Notifiers;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    /// <summary>
    /// Lets the projectile fly straight, then turns its gravity on: after it has travelled
    /// DistanceDelay (which gravity-delay modifiers can change) or after TimeDelay seconds of
    /// projectile time, whichever comes first; a negative value leaves that trigger off, and with
    /// both off gravity applies at once. While the projectile is frozen its gravity is held at 0.
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class DelayedGravity : ProjectileComponent<DelayedGravityData>
    {
        private readonly DistanceNotifier distanceNotifier = new DistanceNotifier();
        private readonly TimerNotifier timeNotifier = new TimerNotifier();
        private bool gravityActive;

        protected override void Awake()
        {
            base.Awake();
            distanceNotifier.OnTarget += ActivateGravity;
            timeNotifier.OnNotify += ActivateGravity;
        }

        private void OnDestroy()
        {
            distanceNotifier.OnTarget -= ActivateGravity;
            timeNotifier.OnNotify -= ActivateGravity;
        }

        protected override void HandleEnable()
        {
            gravityActive = false;
            rb.gravityScale = 0f;
            projectile.EffectiveTimeScaleChanged += HandleEffectiveTimeScaleChanged;

            float distanceDelay = data.DistanceDelay;
            if (distanceDelay >= 0f)
            {
                distanceDelay = SubjectFuncEvent<ModProjectileGravity, Projectile, float, float>
                    .Trigger(projectile, distanceDelay) ?? distanceDelay;
            }

            float timeDelay = data.TimeDelay;
            if (distanceDelay < 0f && timeDelay < 0f)
            {
                ActivateGravity();
                return;
            }

            if (distanceDelay >= 0f)
            {
                distanceNotifier.Start(transform, distanceDelay, false);
            }

            if (timeDelay >= 0f)
            {
                timeNotifier.Start(timeDelay, ProjectileClock);
            }
        }

        protected override void HandleDisable()
        {
            if (projectile != null)
            {
                projectile.EffectiveTimeScaleChanged -= HandleEffectiveTimeScaleChanged;
            }

            distanceNotifier.Stop();
            timeNotifier.Stop();
            gravityActive = false;
        }

        private void ActivateGravity()
        {
            if (gravityActive)
            {
                return;
            }

            gravityActive = true;
            distanceNotifier.Stop();
            timeNotifier.Stop();
            ApplyGravity(projectile.EffectiveTimeScale);
        }

        private void HandleEffectiveTimeScaleChanged(float speed)
        {
            if (gravityActive)
            {
                ApplyGravity(speed);
            }
        }

        private void ApplyGravity(float speed)
        {
            rb.gravityScale = speed > 0f ? data.Gravity : 0f;
        }
    }
}
