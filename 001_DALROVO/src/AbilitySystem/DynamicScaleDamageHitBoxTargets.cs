using System;

namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// Bit flags of the damage hit boxes a scale applies to: the owner's own, the target's, or both.
    /// </summary>
    [Flags]
    public enum DynamicScaleDamageHitBoxTargets
    {
        None = 0,
        Self = 1 << 0,
        Target = 1 << 1,
        SelfAndTarget = Self | Target
    }
}
