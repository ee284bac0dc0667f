/*
 * Converts pathfinding-library values into this namespace's navigation types. Move command types
 * and whole move commands become command types and command frames, and path completion kinds
 * become path statuses. Each conversion is a pure switch or constructor call with no shared state,
 * and any library value without a case falls to None or Invalid. IsNavigable then sorts statuses
 * into navigable and not.
 */
using UnityEngine;
using TelnoLio.Pathfinding2D;

namespace DALROVO.PlatformNavigation
{
    public static class PlatformNavigationTypeMapper
    {
        public static PlatformNavigationCommandType FromMoveCommandType(MoveCommandType commandType)
        {
            // Walk, Jump, WallJump and Fall map one to one; any other value yields None.
            return commandType switch
            {
                MoveCommandType.Walk => PlatformNavigationCommandType.Walk,
                MoveCommandType.Jump => PlatformNavigationCommandType.Jump,
                MoveCommandType.WallJump => PlatformNavigationCommandType.WallJump,
                MoveCommandType.Fall => PlatformNavigationCommandType.Fall,
                _ => PlatformNavigationCommandType.None,
            };
        }

        public static PlatformNavigationCommandFrame FromMoveCommand(MoveCommand command)
        {
            // Fills the extra frame fields as if no traversal follows, passing false and
            // Vector2.zero.
            return FromMoveCommand(command, false, Vector2.zero);
        }

        public static PlatformNavigationCommandFrame FromMoveCommand(
            MoveCommand command,
            bool hasUpcomingTraversal,
            Vector2 nextTarget)
        {
            // Only the x and y of the command's target are copied into a new Vector2. Facing, jump
            // velocities and wall-contact fields pass through unchanged, and the two extra
            // arguments fill the upcoming-traversal fields.
            return new PlatformNavigationCommandFrame(
                FromMoveCommandType(command.CommandType),
                new Vector2(command.Target.x, command.Target.y),
                command.FacingDirection,
                command.JumpVelocityX,
                command.JumpVelocityY,
                hasUpcomingTraversal,
                nextTarget,
                command.HasWallContactAnchor,
                command.WallContactX);
        }

        public static PlatformNavigationPathStatus FromCompletionKind(PlatformPathCompletionKind completionKind)
        {
            // ReachedGoal becomes CompleteExact, BestReachablePrefix becomes PartialPrefix,
            // BlockedPrefix becomes Blocked and NoPath stays NoPath; unknown kinds become Invalid.
            return completionKind switch
            {
                PlatformPathCompletionKind.ReachedGoal => PlatformNavigationPathStatus.CompleteExact,
                PlatformPathCompletionKind.BestReachablePrefix => PlatformNavigationPathStatus.PartialPrefix,
                PlatformPathCompletionKind.BlockedPrefix => PlatformNavigationPathStatus.Blocked,
                PlatformPathCompletionKind.NoPath => PlatformNavigationPathStatus.NoPath,
                _ => PlatformNavigationPathStatus.Invalid,
            };
        }

        public static bool IsNavigable(PlatformNavigationPathStatus status)
        {
            // Complete also counts as navigable, although FromCompletionKind never returns it.
            // Blocked, NoPath, Invalid and any other status give false, so a blocked prefix is not
            // navigable even though a partial prefix is.
            return status == PlatformNavigationPathStatus.CompleteExact ||
                   status == PlatformNavigationPathStatus.PartialPrefix ||
                   status == PlatformNavigationPathStatus.Complete;
        }
    }
}
