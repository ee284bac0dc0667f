using DALROVO.CoreSystem;
using DALROVO.Projectiles;

namespace DALROVO
{
    /// <summary>
    /// Raised on the owner core with each of its projectiles that is disabled.
    /// </summary>
    public sealed class ProjectileDisableEvent : SubjectEvent<ProjectileDisableEvent, Core, Projectile>
    {
    }
}
