using UnityEngine;

namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// One step of a platform path: walk to a point, or leave the ground with a launch velocity
    /// (jump, wall jump) or without one (fall off an edge, drop through a one-way platform).
    /// </summary>
    public readonly struct MoveCommand
    {
        public MoveCommandType CommandType { get; }
        public Vector3 Target { get; }
        public int FacingDirection { get; }
        public float JumpVelocityX { get; }
        public float JumpVelocityY { get; }
        public bool HasWallContactAnchor { get; }
        public float WallContactX { get; }
        /// <summary>
        /// Distance at which a walk counts as arrived; zero uses the pathfinder's ArriveDistance.
        /// </summary>
        public float ArriveTolerance { get; }

        public MoveCommand(MoveCommandType commandType, Vector3 target, int facingDirection,
            float jumpVelocityX = 0f, float jumpVelocityY = 0f, bool hasWallContactAnchor = false,
            float wallContactX = 0f, float arriveTolerance = 0f)
        {
            CommandType = commandType;
            Target = target;
            FacingDirection = facingDirection;
            JumpVelocityX = jumpVelocityX;
            JumpVelocityY = jumpVelocityY;
            HasWallContactAnchor = hasWallContactAnchor;
            WallContactX = wallContactX;
            ArriveTolerance = Mathf.Max(0f, arriveTolerance);
        }

        public static MoveCommand Walk(Vector3 target, float arriveTolerance, int facingDirection) =>
            new MoveCommand(MoveCommandType.Walk, target, facingDirection, arriveTolerance: arriveTolerance);

        public bool IsTraversal => CommandType != MoveCommandType.Walk;

        public override string ToString() =>
            $"{CommandType}({Target.x:F2},{Target.y:F2}) f={FacingDirection}" +
            (IsTraversal ? $" v=({JumpVelocityX:F2},{JumpVelocityY:F2})" : string.Empty);
    }
}
