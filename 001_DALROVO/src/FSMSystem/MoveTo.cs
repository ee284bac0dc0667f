/*
 * Launches the body on a ballistic arc toward a target point when a MoveTo or MoveToStart
 * animation event fires, and zeroes its velocity on MoveToFinish or on state exit. The target is
 * the player or startPosition plus RelevantPos, shifted by Offset. The launch speed comes from the
 * projectile-motion formula v² = g·d² / (2·cos²θ·(d·tanθ − h)) at the configured angle, then
 * clamped. If the target is too close or that angle cannot reach it, ForceMove takes over.
 */
using DALROVO.Utilities;
using UnityEngine;

namespace DALROVO.FSMSystem
{
    public sealed class MoveTo : StateComponent<MoveToData>
    {
        private int faceDir => movement.FacingDirection;


        public override void OnAnimationEvent(AnimationEventType animationEventType)
        {
            if (animationEventType == AnimationEventType.MoveToFinish)
            {
                movement.SetVelocityZero();
            }
            else if (animationEventType == AnimationEventType.MoveTo || animationEventType == AnimationEventType.MoveToStart)
            {
                Vector2 targetPos = data.UsePlayerAsTarget ? PersistentSingleton<Player>.Instance.transform.position : startPosition + data.RelevantPos;
                Vector2 pos = core.transform.position;
                // The first direction only decides which side Offset is mirrored to. It is
                // resolved again after the offset, because the offset can move the target to the
                // other side of the body.
                int moveDir = ResolveMoveDirection(targetPos.x - pos.x, faceDir, data.MoveTowardTargetWithoutFacing);
                int offsetDir = ResolveOffsetDirection(faceDir, moveDir, data.MoveTowardTargetWithoutFacing);

                targetPos = VectorUtilities.PosFromOffSet(targetPos, data.Offset, offsetDir);

                float horizontalDelta = targetPos.x - pos.x;
                moveDir = ResolveMoveDirection(horizontalDelta, faceDir, data.MoveTowardTargetWithoutFacing);
                // This distance is signed along moveDir, so a target behind the movement direction
                // gives a negative distance. A negative distance also passes the MinDistance test
                // below.
                float distance = ResolveHorizontalDistance(horizontalDelta, moveDir);
                float vertical = data.IgnoreTargetY ? 0f : targetPos.y - pos.y;

                if (distance < data.MinDistance && Mathf.Abs(vertical) < data.MinDistance)
                {
                    ForceMove(moveDir);
                    return;
                }

                float launchRad = (data.AngleDeg) * Mathf.Deg2Rad;
                float cosL = Mathf.Cos(launchRad);
                float sinL = Mathf.Sin(launchRad);

                // The horizontal component is kept non-negative because SetVelocity takes the left
                // or right sign from moveDir. For example, 120° becomes cos 0.5 and sin 0.866, the
                // same launch as 60°.
                cosL = Mathf.Abs(cosL);

                float gAbs = Mathf.Abs(Physics2D.gravity.y) * movement.RB.gravityScale;
                // Zero gravity would make the computed speed zero, so standard gravity is used
                // instead.
                if (gAbs == 0f) { gAbs = 9.81f; }

                float tanL = sinL / cosL;
                // Example: at 45°, cos² = 0.5 and tan = 1. With distance 4 and vertical 0, denom =
                // 4 and speed = sqrt(9.81·16/4) ≈ 6.26, which the default range of 10 to 50 clamps
                // to 10.
                float denom = 2f * cosL * cosL * (distance * tanL - vertical);

                // A non-positive denominator means the target lies on or above the launch line, so
                // no speed at this angle reaches it.
                if (denom <= 0f || float.IsNaN(denom))
                {
                    ForceMove(moveDir);
                    return;
                }

                float speed = Mathf.Sqrt(gAbs * distance * distance / denom);
                speed = Mathf.Clamp(speed, data.MinMaxSpeed.Min, data.MinMaxSpeed.Max);

                Vector2 dir = new Vector2(cosL, sinL);
                movement.SetVelocity(speed, dir, moveDir);
            }
        }


        /// <summary>
        /// With ForceMove on, the body launches at the minimum speed along AngleDeg. With it off,
        /// only a warning is logged and the velocity is left as it was.
        /// </summary>
        private void ForceMove(int moveDir)
        {
            if (data.ForceMove)
            {
                movement.SetVelocity(data.MinMaxSpeed.Min, VectorUtilities.Vector2FromAngle(data.AngleDeg), moveDir);
            }
            else
            {
                Debug.LogWarning("Too close");
            }
        }

        /// <summary>
        /// Facing 0 counts as right. When moving toward the target is off, or the target is level
        /// with the body in x, the current facing is kept.
        /// </summary>
        private static int ResolveMoveDirection(float horizontalDelta, int facingDirection, bool moveTowardTarget)
        {
            int currentDirection = facingDirection < 0 ? -1 : 1;
            if (!moveTowardTarget || Mathf.Approximately(horizontalDelta, 0f))
            {
                return currentDirection;
            }

            return horizontalDelta < 0f ? -1 : 1;
        }

        private static float ResolveHorizontalDistance(float horizontalDelta, int moveDirection)
        {
            return horizontalDelta * moveDirection;
        }

        /// <summary>
        /// When moving toward the target is off, the offset follows the facing, and facing 0 counts
        /// as right.
        /// </summary>
        private static int ResolveOffsetDirection(int facingDirection, int moveDirection, bool moveTowardTarget)
        {
            if (moveTowardTarget)
            {
                return moveDirection;
            }

            return facingDirection >= 0 ? 1 : -1;
        }


        public override void OnExit()
        {
            movement.SetVelocityZero();
        }
    }
}
