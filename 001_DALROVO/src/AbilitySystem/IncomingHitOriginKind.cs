/*
 * Unknown is 0, so an unset hit origin reads as Unknown; Other is 5.
 */
namespace DALROVO.AbilitySystem
{
    public enum IncomingHitOriginKind
    {
        Unknown,
        DirectWeaponHitbox,
        Projectile,
        Ability,
        ShadowReplay,
        Other
    }
}
