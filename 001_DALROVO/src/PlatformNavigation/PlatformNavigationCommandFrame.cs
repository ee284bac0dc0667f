using UnityEngine;

namespace DALROVO.PlatformNavigation
{
    /// <summary>
    /// Immutable movement frame for one navigation command: what to do, where to, which way to
    /// face and the launch velocity of a jump. The next traversal target is only meaningful when
    /// HasUpcomingTraversal is set, and WallContactX only when HasWallContactAnchor is set.
    /// </summary>
    public readonly struct PlatformNavigationCommandFrame
    {
        public static readonly PlatformNavigationCommandFrame Empty =
            new PlatformNavigationCommandFrame(PlatformNavigationCommandType.None, Vector2.zero, 0, 0f, 0f);

        public PlatformNavigationCommandType CommandType { get; }
        public Vector2 Target { get; }
        public int FacingDirection { get; }
        public float JumpVelocityX { get; }
        public float JumpVelocityY { get; }
        public bool HasUpcomingTraversal { get; }
        public Vector2 NextTarget { get; }
        public bool HasWallContactAnchor { get; }
        public float WallContactX { get; }

        public bool HasCommand => CommandType != PlatformNavigationCommandType.None;

        public PlatformNavigationCommandFrame(
            PlatformNavigationCommandType commandType,
            Vector2 target,
            int facingDirection,
            float jumpVelocityX,
            float jumpVelocityY,
            bool hasUpcomingTraversal = false,
            Vector2 nextTarget = default,
            bool hasWallContactAnchor = false,
            float wallContactX = 0f)
        {
            CommandType = commandType;
            Target = target;
            FacingDirection = facingDirection;
            JumpVelocityX = jumpVelocityX;
            JumpVelocityY = jumpVelocityY;
            HasUpcomingTraversal = hasUpcomingTraversal;
            NextTarget = hasUpcomingTraversal ? nextTarget : Vector2.zero;
            HasWallContactAnchor = hasWallContactAnchor;
            WallContactX = hasWallContactAnchor ? wallContactX : 0f;
        }

        public override string ToString()
        {
            return $"{CommandType} -> {Target} facing {FacingDirection}";
        }
    }
}
