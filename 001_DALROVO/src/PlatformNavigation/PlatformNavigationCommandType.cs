namespace DALROVO.PlatformNavigation
{
    /// <summary>
    /// The game's names for a navigation command. The consumers name the same move differently,
    /// so their spellings are synonyms of one value: a walk (MoveHorizontal, WalkTo), a jump
    /// (JumpUp, ExecuteJump), walking off an edge (Fall; Follow for movers that just keep their
    /// heading; DropDown/JumpDown for summons) and dropping through a one-way platform
    /// (DropThrough, ForceJumpDown, FallOneWay). None means there is nothing to execute.
    /// </summary>
    public enum PlatformNavigationCommandType
    {
        None,
        Walk,
        Jump,
        WallJump,
        Fall,
        DropDown,
        DropThrough,
        /// <summary>
        /// Only a filter for look-ahead queries: matches any jump, wall jump or fall.
        /// </summary>
        JumpOrFall,
        MoveHorizontal = Walk,
        WalkTo = Walk,
        JumpUp = Jump,
        ExecuteJump = Jump,
        Follow = Fall,
        JumpDown = DropDown,
        ForceJumpDown = DropThrough,
        FallOneWay = DropThrough,
    }
}
