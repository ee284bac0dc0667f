namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// Kinds of move a path is made of. The builder emits Walk, Jump, WallJump, Fall and DropDown;
    /// the other values name moves of older consumers and are never emitted.
    /// </summary>
    public enum MoveCommandType
    {
        Walk,
        Jump,
        WallJump,
        Fall,
        DropDown,
        DropDownThrough,
        TraversalMove,
        PlatformDrop,
        PlatformJump,
        Ladder,
        WalkTo,
        JumpUp,
        JumpDown,
        ForceJumpDown,
    }
}
