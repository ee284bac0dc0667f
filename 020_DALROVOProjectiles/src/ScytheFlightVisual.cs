/*
 * Spawns a pooled ScytheFlightEffect when the projectile enables, if a prefab and a sprite exist
 * and ParticleLimiter allows it. On disable it releases the effect, so the trail finishes and the
 * effect returns itself to the pool.
 */
namespace DALROVO.Projectiles
{
    public sealed class ScytheFlightVisual : ProjectileComponent<ScytheFlightVisualData>
    {
        ScytheFlightEffect effect;

        protected override void HandleEnable()
        {
            effect = null;
            if (data == null || !data.Prefab || !sr || !sr.sprite ||
                !ParticleLimiter.ShouldPlay(core, projectile.SpawnSource, projectileDataSo.name)) return;
            effect = AssetsSystem.AssetsManager.Spawn<ScytheFlightEffect>(
                data.Prefab, transform.position, PoolType.ProjectileParticles);
            if (effect) effect.Play(projectile, ProjectileClock);
        }

        protected override void HandleDisable()
        {
            if (effect) effect.Release();
            effect = null;
        }
    }
}
