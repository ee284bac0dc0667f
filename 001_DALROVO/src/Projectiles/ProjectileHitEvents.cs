namespace DALROVO.Projectiles
{
    /// <summary>
    /// Raised on a projectile for each batch of hits; the after-hit event follows only while the
    /// projectile is still the same live spawn.
    /// </summary>
    public class ProjectileOnHitEvent : SubjectEvent<ProjectileOnHitEvent, Projectile, ProjectileHitContext>
    {
    }

    public class ProjectileOnAfterHitEvent : SubjectEvent<ProjectileOnAfterHitEvent, Projectile, ProjectileHitContext>
    {
    }
}
