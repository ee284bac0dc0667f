/*
 * Declares projectile hook event types. Each one uses its own type as the first generic argument
 * and has Projectile as the subject, with velocity, gravity, damage-modifier and penetration hooks
 * built on SubjectFuncEvent.
 */
using DALROVO.Projectiles;
using DALROVO.Utilities;

namespace DALROVO
{
    public class ModProjectileVelocity : SubjectFuncEvent<ModProjectileVelocity, Projectile, float>
    {
    }

    public class ModProjectileGravity : SubjectFuncEvent<ModProjectileGravity, Projectile, float, float>
    {
    }

    public class ModProjectileDamage : SubjectFuncEvent<ModProjectileDamage, Projectile, DamageInfoMod>
    {
    }

    public class CanProjectilePenetration : SubjectFuncEvent<CanProjectilePenetration, Projectile, bool>
    {
    }

    public class ProjectileOnDamageEvent : SubjectEvent<ProjectileOnDamageEvent, Projectile>
    {
    }
}
