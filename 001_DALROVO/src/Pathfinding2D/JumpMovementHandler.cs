using UnityEngine;

namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// Ballistic jump maths shared by the link calculator and the post-processors.
    /// </summary>
    public static class JumpMovementHandler
    {
        private const int TrajectorySamples = 12;
        private const float MinApexClearance = 0.35f;
        private static readonly Collider2D[] OverlapBuffer = new Collider2D[16];

        /// <summary>
        /// Solves the launch velocity that carries the feet from <paramref name="from"/> to
        /// <paramref name="to"/>. The apex is the rise times the overshoot, at least 0.35 above
        /// the higher end; where that arc is faster sideways than a positive air speed cap, a higher
        /// launch is taken. The jump is unreachable when the launch needs more vertical speed than allowed.
        /// </summary>
        public static JumpCalculationResult CalculateJump(Vector2 from, Vector2 to, float maxJumpVelocity,
            float gravityScale, float overshoot, float maxAirHorizontalSpeed)
        {
            float gravity = Mathf.Abs(Physics2D.gravity.y) * Mathf.Max(0.01f, gravityScale);
            if (gravity <= 0f || maxJumpVelocity <= 0f)
                return JumpCalculationResult.Unreachable;

            float rise = to.y - from.y;
            float apex = Mathf.Max(Mathf.Max(rise, 0f) + MinApexClearance, rise * Mathf.Max(1f, overshoot));
            float velocityY = Mathf.Sqrt(2f * gravity * apex);
            if (velocityY > maxJumpVelocity + 0.0001f)
            {
                // A drop-down jump may launch lower than the clearance asks for, as long as the
                // full launch speed still clears the start.
                if (rise >= 0f)
                    return JumpCalculationResult.Unreachable;
                velocityY = maxJumpVelocity;
                apex = velocityY * velocityY / (2f * gravity);
            }

            float timeUp = velocityY / gravity;
            float timeDown = Mathf.Sqrt(2f * Mathf.Max(0f, apex - rise) / gravity);
            float flightTime = timeUp + timeDown;
            if (flightTime <= 0f)
                return JumpCalculationResult.Unreachable;
            float velocityX = (to.x - from.x) / flightTime;
            if (maxAirHorizontalSpeed > 0f && Mathf.Abs(velocityX) > maxAirHorizontalSpeed + 0.0001f)
            {
                // A higher launch stays longer in the air: take the one whose flight time keeps the
                // horizontal speed at the cap (g·t = vy + sqrt(vy² − 2g·rise) gives vy = g·t/2 + rise/t).
                flightTime = Mathf.Abs(to.x - from.x) / maxAirHorizontalSpeed;
                velocityY = gravity * flightTime * 0.5f + rise / flightTime;
                if (velocityY > maxJumpVelocity + 0.0001f)
                    return JumpCalculationResult.Unreachable;
                velocityX = Mathf.Sign(to.x - from.x) * maxAirHorizontalSpeed;
            }

            var trajectory = new Vector2[TrajectorySamples + 1];
            for (int i = 0; i <= TrajectorySamples; i++)
            {
                float t = flightTime * i / TrajectorySamples;
                trajectory[i] = new Vector2(from.x + velocityX * t, from.y + velocityY * t - 0.5f * gravity * t * t);
            }
            trajectory[TrajectorySamples] = to;
            return new JumpCalculationResult(true, velocityX, velocityY, flightTime, trajectory);
        }

        /// <summary>
        /// Sweeps a body of the given height along the arc (the arc is the feet path) and fails
        /// on the first solid, non-trigger collider in the mask other than the two ignored ones.
        /// </summary>
        public static bool ValidateTrajectory(Vector2[] trajectory, LayerMask mask, float radius,
            Collider2D ignoreA, Collider2D ignoreB, float bodyHeight)
        {
            if (trajectory == null || trajectory.Length < 2)
                return false;
            radius = Mathf.Max(0.01f, radius);
            float upper = Mathf.Max(radius, bodyHeight - radius);
            for (int i = 0; i < trajectory.Length - 1; i++)
            {
                Vector2 a = trajectory[i];
                Vector2 b = trajectory[i + 1];
                int steps = Mathf.Max(1, Mathf.CeilToInt(Vector2.Distance(a, b) / radius));
                for (int s = 0; s <= steps; s++)
                {
                    Vector2 feet = Vector2.Lerp(a, b, s / (float)steps);
                    if (IsBlocked(feet + Vector2.up * radius, radius, mask, ignoreA, ignoreB) ||
                        IsBlocked(feet + Vector2.up * upper, radius, mask, ignoreA, ignoreB))
                        return false;
                }
            }
            return true;
        }

        private static bool IsBlocked(Vector2 point, float radius, LayerMask mask, Collider2D ignoreA, Collider2D ignoreB)
        {
            int count = Physics2D.OverlapCircleNonAlloc(point, radius, OverlapBuffer, mask);
            for (int i = 0; i < count; i++)
            {
                Collider2D hit = OverlapBuffer[i];
                if (hit != null && !hit.isTrigger && hit != ignoreA && hit != ignoreB)
                    return true;
            }
            return false;
        }
    }
}
