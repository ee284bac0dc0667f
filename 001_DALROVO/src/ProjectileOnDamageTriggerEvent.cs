using DALROVO.CoreSystem;
using DALROVO.Projectiles;
using DALROVO.Utilities;

namespace DALROVO
{
    /// <summary>
    /// Raised on the owner core when one of its projectiles damages a core.
    /// </summary>
    public sealed class ProjectileOnDamageTriggerEvent : SubjectEvent<ProjectileOnDamageTriggerEvent, Core, (Core core, Projectile projectile, DamageInfo info)>
    {
    }
}
