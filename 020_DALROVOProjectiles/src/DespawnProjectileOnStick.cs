/*
 * Fades a projectile out a set time after it sticks. Each stuck event restarts the countdown, and
 * expiry calls the projectile's FadeDisable. The time-scale subscription keeps the countdown in
 * step with the projectile's time domain. The expiry handler is bound once per object, while the
 * event subscriptions follow enable and disable.
 */
using UnityEngine.Scripting.APIUpdating;
using DALROVO.ModifierSystem;
using DALROVO.Utilities.Notifiers;
using DALROVO.CoreSystem;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace DALROVO.Projectiles
{
    [MovedFrom(true, null, "DALROVO.Runtime")]

    public class DespawnProjectileOnStick : ProjectileComponent<DespawnProjectileOnStickData>
    {
        private readonly TimerNotifier despawnTimer = new TimerNotifier();

        protected override void Awake()
        {
            base.Awake();
            despawnTimer.OnNotify += projectile.FadeDisable;
        }
        
        private void OnDestroy()
        {
            despawnTimer.OnNotify -= projectile.FadeDisable;
        }

        protected override void HandleBeforeEnable()
        {
            projectile.EffectiveTimeScaleChanged += HandleEffectiveTimeScaleChanged;
            SubjectEvent<ProjectileStuckEvent, Projectile>.Register(projectile, HandleStick);
        }

        private void HandleStick()
        {
            // Each stuck event restarts the countdown from the full DespawnTime rather than
            // extending the current one.
            despawnTimer.Start(data.DespawnTime, false, false);

            SyncTimerToProjectileTimeScale(despawnTimer);
        }

        protected override void HandleDisable()
        {   
            if (projectile != null)
            {
                projectile.EffectiveTimeScaleChanged -= HandleEffectiveTimeScaleChanged;
            }
            // Stopping here means a projectile disabled before expiry never gets a late fade call.
            despawnTimer.Stop();
            SubjectEvent<ProjectileStuckEvent, Projectile>.Unregister(projectile, HandleStick);
        }

        private void HandleEffectiveTimeScaleChanged(float speed)
        {
            SyncTimerToProjectileTimeScale(despawnTimer, speed);
        }
    }
}
