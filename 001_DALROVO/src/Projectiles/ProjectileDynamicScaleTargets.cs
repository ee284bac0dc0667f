using System;

namespace DALROVO.Projectiles
{
    /// <summary>
    /// Bit flags, so Visual | Hitbox = 3 scales both. The trigger's scale is the visual; its
    /// radius and a magic circle's box are the hitbox; the parry collider is the parry bit.
    /// </summary>
    [Flags]
    public enum ProjectileDynamicScaleTargets
    {
        None = 0,
        Visual = 1 << 0,
        Hitbox = 1 << 1,
        Parry = 1 << 2,
        Speed = 1 << 3,
        Collider = 1 << 4,
        TriggerScale = Visual,
        TriggerRadius = Hitbox,
        MagicCircle = Hitbox,
        ParryCollider = Parry,
        All = Visual | Hitbox | Parry | Speed | Collider
    }
}
