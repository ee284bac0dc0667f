using DALROVO.Projectiles;

namespace DALROVO
{
    /// <summary>
    /// Raised on a projectile when it gets stuck.
    /// </summary>
    public sealed class ProjectileStuckEvent : SubjectEvent<ProjectileStuckEvent, Projectile>
    {
    }
}
