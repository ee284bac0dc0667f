/*
 * Converts an optional pathfinding move command into a platform-navigation frame: no command gives
 * the empty frame, the target keeps only x and y, facing and jump velocities pass through
 * unchanged, and command types are mapped by name.
 */
using DALROVO.PlatformNavigation;
using TelnoLio.Pathfinding2D;

namespace DALROVO.Summon
{
    internal static class SummonNavigationAdapter
    {
        public static PlatformNavigationCommandFrame ToFrame(MoveCommand? command)
        {
            if (!command.HasValue)
                return PlatformNavigationCommandFrame.Empty;

            var value = command.Value;
            return new PlatformNavigationCommandFrame(
                ToCommandType(value.CommandType),
                new UnityEngine.Vector2(value.Target.x, value.Target.y),
                value.FacingDirection,
                value.JumpVelocityX,
                value.JumpVelocityY);
        }

        private static PlatformNavigationCommandType ToCommandType(MoveCommandType commandType)
        {
            // Any command type not listed here becomes None rather than failing.
            return commandType switch
            {
                MoveCommandType.WalkTo => PlatformNavigationCommandType.WalkTo,
                MoveCommandType.JumpUp => PlatformNavigationCommandType.JumpUp,
                MoveCommandType.JumpDown => PlatformNavigationCommandType.JumpDown,
                MoveCommandType.ForceJumpDown => PlatformNavigationCommandType.ForceJumpDown,
                _ => PlatformNavigationCommandType.None
            };
        }
    }
}
