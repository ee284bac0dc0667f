/*
 * Spawns follow-up projectiles from this projectile's position and facing on three configurable
 * triggers: on disable, on the projectile's damage event, and on a timer that can loop. The timer
 * is subscribed once in Awake, started on each enable and kept in step with the projectile's
 * effective time scale. On enable it copies the accessible targets from the projectile's
 * AccessibleTargetModifier and passes that copy to every spawn.
 */
using System.Collections.Generic;
using DALROVO.AssetsSystem;
using DALROVO.ModifierSystem;
using DALROVO.Utilities.Notifiers;
using DALROVO.Weapons;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class SpawnProjectiles : ProjectileComponent<SpawnProjectilesData>
    {
        readonly TimerNotifier despawnTimer = new TimerNotifier();
        IReadOnlyList<Transform> inheritedAccessibleTargets;

        protected override void Awake()
        {
            base.Awake();
            despawnTimer.OnNotify += SpawnOnTime;
        }

        void OnDestroy() => despawnTimer.OnNotify -= SpawnOnTime;

        protected override void HandleBeforeEnable()
        {
            inheritedAccessibleTargets = CaptureAccessibleTargets();
            if (data.OnTime)
                despawnTimer.Start(data.SpawnTime, data.Loop);
            projectile.EffectiveTimeScaleChanged += HandleEffectiveTimeScaleChanged;
            SyncTimerToProjectileTimeScale(despawnTimer);
            SubjectEvent<ProjectileOnDamageEvent, Projectile>.Register(projectile, SpawnOnDamage);
        }

        protected override void HandleDisable()
        {
            // The disable spawn runs before teardown, while the inherited targets are still set.
            if (data.OnDisable) Spawn(data.OnDisableData);
            despawnTimer.Stop();
            if (projectile != null)
                projectile.EffectiveTimeScaleChanged -= HandleEffectiveTimeScaleChanged;
            SubjectEvent<ProjectileOnDamageEvent, Projectile>.Unregister(projectile, SpawnOnDamage);
            inheritedAccessibleTargets = null;
        }

        void HandleEffectiveTimeScaleChanged(float speed) => SyncTimerToProjectileTimeScale(despawnTimer, speed);

        void SpawnOnDamage()
        {
            if (!data.OnDamage) return;
            Spawn(data.OnDamageData);
        }

        void SpawnOnTime()
        {
            if (!data.OnTime) return;
            Spawn(data.OnTimeData);
        }

        void Spawn(List<ProjectileSpawnInfo> spawnInfo)
        {
            if (isStuck) return;
            // Spawning is skipped while stuck, outside play mode, outside the Gameplay state, or
            // when the list is empty.
            if (!Application.isPlaying || GameManager.CurrentGameState != GameState.Gameplay) return;
            if (spawnInfo == null || spawnInfo.Count == 0) return;

            // Facing is +1 when right.x is positive and −1 otherwise, including exactly 0.
            int dir = transform.right.x > 0 ? 1 : -1;
            float angle = transform.eulerAngles.z;

            POBAssetsUtilities.SpawnProjectilesWithParentRotation(
                projectile.SpawnSource,
                core,
                spawnInfo,
                transform.position,
                dir,
                angle,
                inheritedAccessibleTargets);
        }

        IReadOnlyList<Transform> CaptureAccessibleTargets()
        {
            if (!projectile.TryGetModifier<AccessibleTargetModifier>(out var modifier)) return null;
            var targets = modifier.ModifierValue;
            if (targets == null || targets.Count <= 0) return null;
            // Copying the list keeps later changes to the modifier's list from reaching spawns; an
            // empty or missing list gives null.
            return new List<Transform>(targets);
        }
    }
}
