/*
 * Link kinds; search pricing adds a penalty to every kind except Walk.
 */
namespace TelnoLio.Pathfinding2D
{
    public enum PlatformLinkType
    {
        Walk,
        Jump,
        Fall,
        DropThrough,
        WallJump,
    }
}
