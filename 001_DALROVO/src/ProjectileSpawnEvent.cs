using DALROVO.CoreSystem;
using DALROVO.Projectiles;

namespace DALROVO
{
    /// <summary>
    /// Raised on the owner core with each projectile it spawns.
    /// </summary>
    public sealed class ProjectileSpawnEvent : SubjectEvent<ProjectileSpawnEvent, Core, Projectile>
    {
    }
}
