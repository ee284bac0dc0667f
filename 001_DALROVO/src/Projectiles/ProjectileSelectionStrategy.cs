/*
 * Four ways to choose a projectile; Newest = 0 is the default.
 */
namespace DALROVO.Projectiles
{
    public enum ProjectileSelectionStrategy
    {
        Newest,
        Oldest,
        Nearest,
        Farthest
    }
}
