/*
 * Loop modes None = 0, Restart = 1 and Yoyo = 2.
 */
namespace DALROVO.Projectiles
{
    public enum ProjectileDynamicScaleLoopMode
    {
        None,
        Restart,
        Yoyo
    }
}
