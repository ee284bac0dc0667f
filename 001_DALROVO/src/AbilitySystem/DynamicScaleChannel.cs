using System;

namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// Bit flags of the receivers a scale request reaches. A projectile's trigger scale is its
    /// visual and its trigger radius its hitbox, so those names share a bit.
    /// </summary>
    [Flags]
    public enum DynamicScaleChannel
    {
        None = 0,
        ProjectileVisual = 1 << 0,
        ProjectileHitbox = 1 << 1,
        Parry = 1 << 2,
        Speed = 1 << 3,
        AuraRadius = 1 << 4,
        DamageHitBoxScale = 1 << 5,
        TriggerScale = ProjectileVisual,
        TriggerRadius = ProjectileHitbox
    }
}
