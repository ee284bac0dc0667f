/*
 * Enumerations for replaying an attack as a shadow: how damage is delivered, when it lands and how
 * the shadow is drawn.
 */
using UnityEngine;

namespace DALROVO.Weapons
{
    public enum ShadowAttackDeliveryMode
    {
        CopyLast,
        DirectOnly,
        ProjectileOnly,
        DirectAndProjectile
    }

    public enum ShadowReplayDamageTiming
    {
        OnReplayStart,
        MatchOriginalActionFrame
    }

    public enum ShadowAttackVisualMode
    {
        StaticAfterImage,
        LayeredSpriteSnapshot,
        MeshSnapshot,
        LayeredSpriteSequence
    }

    /// <summary>
    /// The Flags attribute lets layers combine, so All ORs 1, 2 and 4 into 7.
    /// </summary>
    [System.Flags]
    public enum ShadowAttackLayerMask
    {
        None = 0,
        Base = 1,
        Weapon = 1 << 1,
        Optional = 1 << 2,
        All = Base | Weapon | Optional
    }

}
