namespace DALROVO.PlatformNavigation
{
    /// <summary>
    /// The game's own names for a navigation command. Several consumers name the same kind of
    /// move differently (Walk/MoveHorizontal/WalkTo, Fall/DropDown/JumpDown), so each spelling
    /// they switch on is listed; None means there is nothing to execute.
    /// </summary>
    public enum PlatformNavigationCommandType
    {
        None,
        Walk,
        MoveHorizontal,
        WalkTo,
        Follow,
        Jump,
        JumpUp,
        ExecuteJump,
        WallJump,
        Fall,
        FallOneWay,
        JumpDown,
        ForceJumpDown,
        DropDown,
        DropThrough,
        /// <summary>
        /// Only a filter for look-ahead queries: matches any jump or fall command.
        /// </summary>
        JumpOrFall,
    }
}
