/*
 * When the projectile is disabled, spawns its configured despawn particle from the pool at the
 * projectile's position, scaled by the player's VFX intensity and bound to the projectile time
 * domain.
 */
using DALROVO;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class ParticlesOnDisable : ProjectileComponent<ParticlesOnDisableData>
    {
        protected override void HandleDisable()
        {
            var proj = projectile;
            if (!proj || !proj.ProjectileData || !core) return;
            var data = proj.ProjectileData;
            // No particle for HitAll data or when the limiter refuses for this source and data.
            if (data.HitAll || !ParticleLimiter.ShouldPlay(core, proj.SpawnSource, data.name, false))
                return;
            var particleData = data.GetComponentData<ParticlesOnDisableData>();
            // Nothing spawns when the component data or its prefab is missing.
            if (particleData == null || !particleData.DespawnParticles) return;
            var p = AssetsManager.Spawn(particleData.DespawnParticles,
                transform.position, PoolType.PlayerParticles,
                !particleData.NoRandomRotation);
            POBAssetsUtilities.ApplyVFXIntensity(p, SettingPanel.VFXIntensity, core);
            POBAssetsUtilities.BindSpawnedEffectToTimeDomain(p, TimeDomain.Projectile);
        }
    }

    [System.Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class ParticlesOnDisableData : ProjectileComponentData<ParticlesOnDisable>
    {
        [field: SerializeField]
        public GameObject DespawnParticles { get; private set; }

        [field: SerializeField]
        public bool NoRandomRotation { get; private set; }
    }
}
