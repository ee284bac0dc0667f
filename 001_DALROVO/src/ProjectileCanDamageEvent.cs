using DALROVO.Projectiles;

namespace DALROVO
{
    /// <summary>
    /// Raised on a projectile when it may or may no longer deal damage.
    /// </summary>
    public sealed class ProjectileCanDamageEvent : SubjectEvent<ProjectileCanDamageEvent, Projectile, bool>
    {
    }
}
