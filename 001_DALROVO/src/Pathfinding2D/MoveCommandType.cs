namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// Kinds of move a path is made of. The builder emits Walk, Jump, WallJump, Fall (off an
    /// edge) and DropDown (through a one-way platform); the other names are the synonyms older
    /// consumers use for them. Ladder is never emitted: the graph has no ladders.
    /// </summary>
    public enum MoveCommandType
    {
        Walk,
        Jump,
        WallJump,
        Fall,
        DropDown,
        Ladder,
        WalkTo = Walk,
        JumpUp = Jump,
        PlatformJump = Jump,
        JumpDown = Fall,
        TraversalMove = Fall,
        DropDownThrough = DropDown,
        ForceJumpDown = DropDown,
        PlatformDrop = DropDown,
    }
}
