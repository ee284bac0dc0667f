/*
 * Disables a projectile once it has existed too long or travelled too far. On each enable it
 * registers two stats seeded from DespawnData so modifiers can change them. It then starts a timer
 * and a distance notifier from the stats' max values and subscribes to stuck, damage and
 * time-scale events; disabling reverses all of this. Sticking stops both limits, dealing damage
 * stops only the distance limit, and a time scale of zero or below pauses the timer.
 */
using UnityEngine.Scripting.APIUpdating;
using DALROVO.CoreSystem.StatsSystem;
using DALROVO.Utilities;
using DALROVO.Utilities.Notifiers;
using UnityEngine;
using Debug = UnityEngine.Debug;

namespace DALROVO.Projectiles
{
    [MovedFrom(true, null, "DALROVO.Runtime")]

    public class DespawnOnTimeOrDist : ProjectileComponent<DespawnData>
    {
        /// <summary>
        /// Limits are read through MaxValue, so they include any modifiers applied at registration.
        /// </summary>
        private readonly Stat modTime = new();
        private readonly Stat modDistance = new();
        private float time => modTime.MaxValue;
        private float distance => modDistance.MaxValue;
        private readonly TimerNotifier despawnTimer = new TimerNotifier();
        private readonly DistanceNotifier distanceDespawnTimer = new DistanceNotifier();
        private bool _isFrozen;

        protected override void Awake()
        {
            base.Awake();
            // Expiry handlers are attached once per object lifetime, while the notifiers are
            // restarted on every enable, so repeated enables never stack handlers.
            despawnTimer.OnNotify += DespawnOnTimeout;
            distanceDespawnTimer.OnTarget += DespawnOnDistanceLimit;
        }

        private void OnDestroy()
        {
            despawnTimer.OnNotify -= DespawnOnTimeout;
            distanceDespawnTimer.OnTarget -= DespawnOnDistanceLimit;
        }

        protected override void HandleBeforeEnable()
        {
            DALROVO.ModifierSystem.StatModifierManagerBase<ProjectileDataSO, ProjectileStatType>.RegisterStat(projectileDataSo, ProjectileStatType.DespawnTime, modTime, data.DespawnTime);
            DALROVO.ModifierSystem.StatModifierManagerBase<ProjectileDataSO, ProjectileStatType>.RegisterStat(projectileDataSo, ProjectileStatType.DespawnDistance, modDistance, data.DistanceDelay);
            
            // This must come after RegisterStat, because distance and time read the stats that
            // registration seeds.
            distanceDespawnTimer.Start(transform, distance, false);
            despawnTimer.Start(time, false, false);
            // The flag is reset before the immediate sync below, so a projectile enabled in a
            // stopped time domain pauses its timer at once.
            _isFrozen = false;
            SubjectEvent<ProjectileStuckEvent, Projectile>.Register(projectile, HandleOnStuck);
            SubjectEvent<ProjectileOnDamageEvent, Projectile>.Register(projectile, HandleOnDamage);
            projectile.EffectiveTimeScaleChanged += HandleEffectiveTimeScaleChanged;
            // Applies the current scale now rather than waiting for the next change event.
            HandleEffectiveTimeScaleChanged(projectile.EffectiveTimeScale);
        }

        

        protected override void HandleDisable()
        {
            if (projectile != null)
            {
                projectile.EffectiveTimeScaleChanged -= HandleEffectiveTimeScaleChanged;
            }
            DALROVO.ModifierSystem.StatModifierManagerBase<ProjectileDataSO, ProjectileStatType>.UnregisterStat(projectileDataSo, ProjectileStatType.DespawnTime, modTime);
            DALROVO.ModifierSystem.StatModifierManagerBase<ProjectileDataSO, ProjectileStatType>.UnregisterStat(projectileDataSo, ProjectileStatType.DespawnDistance, modDistance);
            HandleOnStuck();
            despawnTimer.Stop();
            distanceDespawnTimer.Stop();
            SubjectEvent<ProjectileStuckEvent, Projectile>.Unregister(projectile, HandleOnStuck);
            SubjectEvent<ProjectileOnDamageEvent, Projectile>.Unregister(projectile, HandleOnDamage);
        }

        /// <summary>
        /// Works as a two-state switch. Going from 1 to 0 pauses the timer; going from 0 to 0.5
        /// sets the scale and resumes; going from 0.5 to 2 only rescales; a further 0 while frozen
        /// does nothing. Negative speeds count as frozen.
        /// </summary>
        private void HandleEffectiveTimeScaleChanged(float speed)
        {
            if (speed <= 0f && !_isFrozen)
            {
                _isFrozen = true;
                despawnTimer.Pause();
                return;
            }

            if (speed > 0f && _isFrozen)
            {
                _isFrozen = false;
                despawnTimer.SetTimeScale(speed);
                despawnTimer.Resume();
                return;
            }

            if (speed > 0f)
            {
                despawnTimer.SetTimeScale(speed);
            }
        }

        private void DespawnOnTimeout()
        {
            projectile.Disable(ProjectileDisableReason.Timeout);
        }
        
        private void DespawnOnDistanceLimit()
        {
            projectile.Disable(ProjectileDisableReason.DistanceLimit);
        }
        
        private void HandleOnStuck()
        {
            distanceDespawnTimer?.Stop();
            despawnTimer.Stop();
        }
        
        /// <summary>
        /// After a damaging hit only the distance limit stops, so the timeout can still despawn the
        /// projectile.
        /// </summary>
        private void HandleOnDamage()
        {
            distanceDespawnTimer?.Stop();
        }
    }
}
