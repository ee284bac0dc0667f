using System;

namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// Bit flags of the receiver kinds a DynamicScaleEffect scales.
    /// </summary>
    [Flags]
    public enum DynamicScaleEffectTargets
    {
        None = 0,
        Projectile = 1 << 0,
        Aura = 1 << 1,
        DamageHitBox = 1 << 2,
        All = Projectile | Aura | DamageHitBox
    }
}
