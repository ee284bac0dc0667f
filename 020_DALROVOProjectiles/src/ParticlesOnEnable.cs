/*
 * When the projectile becomes active, spawns its configured particle feedback at the projectile's
 * current position and binds the spawned effect to the projectile time domain.
 */
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    /// <summary>
    /// Plays the attached particle feedback when a projectile becomes active.
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ParticlesOnEnable : ProjectileComponent<ParticlesOnEnableData>
    {
        protected override void HandleEnable()
        {
            if (data == null) return;
            // Projectile data flagged HitAll bypasses the limiter; otherwise the limiter, given
            // spawn source and data asset name, may skip playback.
            if (!projectileDataSo.HitAll
                && !ParticleLimiter.ShouldPlay(core, projectile.SpawnSource, projectileDataSo.name,
                    data.Particles.ShouldIgnoreVFXIntensity))
                return;

            var particles = POBAssetsUtilities.FeedBack(data.Particles, core, projectile.transform.position);
            POBAssetsUtilities.BindSpawnedEffectToTimeDomain(particles, TimeDomain.Projectile);
        }
    }
}
