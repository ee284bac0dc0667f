/*
 * Picks what drives a projectile's dynamic scale: time, distance or normalized lifetime.
 */
namespace DALROVO.Projectiles
{
    public enum ProjectileDynamicScaleDriverMode
    {
        Time,
        Distance,
        LifetimeNormalized
    }
}
