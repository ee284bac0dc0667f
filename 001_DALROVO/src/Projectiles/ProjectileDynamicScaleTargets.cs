using System;

namespace DALROVO.Projectiles
{
    /// <summary>
    /// Bit flags, so Visual | Hitbox = 3 scales both.
    /// </summary>
    [Flags]
    public enum ProjectileDynamicScaleTargets
    {
        None = 0,
        Visual = 1 << 0,
        Hitbox = 1 << 1,
        Parry = 1 << 2
    }
}
