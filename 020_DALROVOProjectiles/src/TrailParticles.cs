/*
 * Attaches a pooled trail effect to the projectile while it is enabled and gives it back on
 * disable. The trail spawns for HitAll projectiles or when ParticleLimiter allows it. It is bound
 * to the projectile time domain, optionally jittered in depth, mirrored for leftward angles and
 * cleared of old trail history.
 */
using System;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO.Projectiles
{
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class TrailParticles : ProjectileComponent<TrailParticlesData>
    {
        private GameObject trail;

        protected override void HandleEnable()
        {
            // A trail left over from an earlier enable is returned first, so only one exists at a
            // time.
            if (trail) ReturnToPool();
            if (projectileDataSo.HitAll ||
                global::DALROVO.ParticleLimiter.ShouldPlay(core, projectile.SpawnSource, projectileDataSo.name, false))
            {
                if (!data.TrailPrefab) return;
                trail = AssetsManager.Spawn<GameObject>(data.TrailPrefab, projectile.transform);
                trail.transform.localRotation = Quaternion.identity;
                if (!projectileDataSo.HitAll)
                    POBAssetsUtilities.ApplyVFXIntensity(trail, global::DALROVO.SettingPanel.VFXIntensity, core);
                POBAssetsUtilities.BindSpawnedEffectToTimeDomain(trail, TimeDomain.Projectile);
                float z = data.RandomZ;
                if (z != 0) trail.transform.localPosition += Vector3.forward * UnityEngine.Random.Range(-z, z);
                float angle = projectile.transform.eulerAngles.z;
                // Angles strictly between 90 and 270 degrees flip Y, and Abs stops a reused scale
                // from flipping twice; e.g. an angle of 180 gives -|y|.
                bool flip = angle is > 90 and < 270;
                var scale = trail.transform.localScale;
                trail.transform.localScale = new Vector3(scale.x, Mathf.Abs(scale.y) * (flip ? -1 : 1), scale.z);
                AssetsManager.ClearTrailHistory(trail, false);
            }
        }

        protected override void HandleDisable()
        {
            if (!trail) return;
            // With SetParentToPool, the trail is deactivated, its history is cleared and it is
            // parked under the particle pool; otherwise it returns straight to the pool.
            if (data.SetParentToPool)
            {
                trail.SetActive(false);
                AssetsManager.ClearTrailHistory(trail, true);
                AssetsManager.SetParentToPool(trail, PoolType.ProjectileParticles);
            }
            else
            {
                AssetsManager.ReturnObjectToPool(trail);
            }
            trail = null;
        }

        private void ReturnToPool()
        {
            AssetsManager.ReturnObjectToPool(trail);
            trail = null;
        }
    }
}
