/*
 * Immutable description of one platform navigation step: its command type, target point and facing
 * direction, plus an optional wall-contact X anchor. The three-argument constructor leaves the
 * anchor off with WallContactX at 0, so WallContactX carries meaning only when
 * HasWallContactAnchor is true.
 */
using UnityEngine;

namespace DALROVO
{
    public readonly struct PlayerAutoPilotPlatformCommand
    {
        public readonly PlayerAutoPilotPlatformCommandType CommandType;
        public readonly Vector2 Target;
        public readonly int FacingDirection;
        public readonly bool HasWallContactAnchor;
        public readonly float WallContactX;

        public PlayerAutoPilotPlatformCommand(PlayerAutoPilotPlatformCommandType commandType, Vector2 target, int facingDirection)
            : this(commandType, target, facingDirection, false, 0f)
        {
        }

        public PlayerAutoPilotPlatformCommand(PlayerAutoPilotPlatformCommandType commandType, Vector2 target, int facingDirection, bool hasWallContactAnchor, float wallContactX)
        {
            CommandType = commandType;
            Target = target;
            FacingDirection = facingDirection;
            HasWallContactAnchor = hasWallContactAnchor;
            WallContactX = wallContactX;
        }
    }
}
