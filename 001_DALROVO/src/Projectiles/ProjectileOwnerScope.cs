/*
 * Self = 0 or AllAllied = 1 as the projectile owner scope.
 */
namespace DALROVO.Projectiles
{
    public enum ProjectileOwnerScope
    {
        Self,
        AllAllied
    }
}
