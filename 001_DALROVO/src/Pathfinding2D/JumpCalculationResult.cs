using UnityEngine;

namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// A solved ballistic jump between two feet positions: launch velocity, time in the air and
    /// the sampled arc. Unreachable results carry no arc.
    /// </summary>
    public readonly struct JumpCalculationResult
    {
        public static readonly JumpCalculationResult Unreachable = new JumpCalculationResult(false, 0f, 0f, 0f, null);

        public bool IsReachable { get; }
        public float VelocityX { get; }
        public float VelocityY { get; }
        public float FlightTime { get; }
        public Vector2[] Trajectory { get; }

        public JumpCalculationResult(bool isReachable, float velocityX, float velocityY, float flightTime, Vector2[] trajectory)
        {
            IsReachable = isReachable;
            VelocityX = velocityX;
            VelocityY = velocityY;
            FlightTime = flightTime;
            Trajectory = trajectory;
        }
    }
}
