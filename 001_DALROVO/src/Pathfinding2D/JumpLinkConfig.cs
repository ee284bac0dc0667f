using System;
using UnityEngine;

namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// What the agent can jump and fall: launch speed, reach, gravity and the extras (air jumps,
    /// wall traversal) that widen it.
    /// </summary>
    [Serializable]
    public sealed class JumpLinkConfig
    {
        public float MaxJumpVelocity = 10f;
        public float MaxHorizontalDistance = 6f;
        /// <summary>
        /// Horizontal speed cap in the air; zero means no cap.
        /// </summary>
        public float MaxAirHorizontalSpeed;
        public float MaxJumpHeight = 3f;
        public float GravityScale = 1f;
        public float MaxFallHeight = 10f;
        public float MaxFallHorizontalDistance = 3f;
        /// <summary>
        /// How far sideways a fall from the middle of a surface (not its edge) may land.
        /// </summary>
        public float SurfaceNodeVerticalFallMaxHorizontal = 0.5f;
        public float TrajectoryCheckRadius = 0.25f;
        /// <summary>
        /// Apex height as a multiple of the rise; 1.7 over a 1.5 rise aims for a 2.55 apex.
        /// </summary>
        public float Overshoot = 1.2f;
        public float MinLinkDistance = 0.5f;
        public bool EnableOverhangBypass = true;
        public float OverhangDetectionHeight = 1.5f;
        public int AirJumpCount;
        public float AirJumpVelocity;
        public bool UseSingleSmartJump = true;
        public bool SupportsMidairHorizontalSteering;
        public bool EnableWallTraversal;

        public float Gravity => Mathf.Abs(Physics2D.gravity.y) * Mathf.Max(0.01f, GravityScale);
    }
}
