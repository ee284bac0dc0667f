/*
 * Drives a floating summon's chase state. Each logic update either picks a target when none is
 * held, storing both its transform and its Core on this core, or counts how long the held target
 * has been out of sight and drops it after the configured timeout. Line of sight runs from the
 * summon's position to the target's damage position, and a missing damage position counts as lost
 * sight. The static helpers decide, with hysteresis, whether a distance keeps the summon hovering,
 * and compute a hover point that stays inside a shrunken attack range. The private helpers steer
 * toward a point or bob in place, with soft separation from other summons.
 */
using DALROVO.CoreSystem;
using UnityEngine;
using DALROVO.FSMSystem;
using DALROVO.Utilities;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Summon
{
    /// <summary>
    /// 浮空Chase状态 - 召唤物主动接近目标，头顶悬停防止后撤
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class FloatingChase : StateComponent<FloatingChaseData>
    {
        private SummonComponent summon;
        /// <summary>
        /// Seconds of consecutive logic updates without line of sight to the current target; reset
        /// whenever sight returns or the target is cleared.
        /// </summary>
        private float losLostTimer = 0f;

        protected override void SetReference()
        {
            summon = core.GetCoreComponent<SummonComponent>();
            // A missing SummonComponent only logs a warning here; OnLogicUpdate then returns early
            // on every tick, so the state does nothing.
            if (summon == null)
            {
                Debug.LogWarning("[FloatingChase] SummonComponent not found!");
            }
        }

        public override void OnLogicUpdate()
        {
            if (summon == null) return;

            if (!summon.HasTarget)
            {
                Transform newTarget = summon.SelectTarget();
                if (newTarget != null)
                {
                    core.SetTarget(newTarget);
                    CoreSystem.Core targetCore = PhysicUtilities.GetCore(newTarget);
                    core.SetTargetCore(targetCore);
                }

                // Returns right after setting a target, so the line-of-sight check starts on the
                // next update.
                return;
            }

            // A null floating config yields a timeout of 0, which skips the sight check and keeps
            // the target indefinitely. Example: a timeout of 1.5 with 0.5 s updates clears the
            // target on the third consecutive update without sight.
            float losLostTimeout = summon.FloatingConfig != null ? summon.FloatingLosLostTimeout : 0f;
            if (losLostTimeout > 0f && core.CurrentTarget != null)
            {
                bool hasTargetDamagePosition = core.TryGetCurrentTargetDamagePosition(out Vector3 targetDamagePosition);
                // Short-circuits: without a damage position no raycast is made and sight counts as
                // lost.
                bool hasLineOfSight = hasTargetDamagePosition
                    && SummonTargetSelector.HasLineOfSight(core.Position, targetDamagePosition);

                if (!hasLineOfSight)
                {
                    losLostTimer += StateDeltaTime;
                    if (losLostTimer >= losLostTimeout)
                    {
                        summon.ClearTarget();
                        losLostTimer = 0f;
                        return;
                    }
                }
                else
                {
                    losLostTimer = 0f;
                }
            }

        }

        private void MoveTowardPosition(Vector3 currentPos, Vector3 desiredPos, FloatingSettings config)
        {
            wasInHover = false;

            // 召唤物间偏移
            if (MonoSingleton<SummonManager>.Instance != null)
            {
                desiredPos.x += MonoSingleton<SummonManager>.Instance.GetSoftSeparationOffsetX(summon);
            }

            Vector3 toDesired = desiredPos - currentPos;
            // Within 0.01 units the step hands off to the spring follow instead of normalizing a
            // near-zero vector.
            if (toDesired.sqrMagnitude <= 0.0001f)
            {
                summon.SpringFollowTo(desiredPos);
                return;
            }

            // Velocity is the unit direction times the chase speed times the state multiplier,
            // advanced by one fixed step; for example, speed 4, multiplier 1 and a fixed step of
            // 0.02 give a 0.08 unit move.
            Vector3 moveVelocity = toDesired.normalized * (summon.FloatingChaseSpeed * data.ChaseSpeedMultiplier);
            Vector3 nextPos = currentPos + moveVelocity * StateFixedDeltaTime;
            summon.ApplyFloatingMovement(currentPos, nextPos, moveVelocity, skipWallClamp: false);
        }

        private void ApplyHover()
        {
            if (summon?.FloatingConfig == null) return;

            Vector3 targetPos = core.Root.transform.position;
            // The bob swings by half the configured amplitude around the summon's own root
            // position; for example, amplitude 0.4 gives ±0.2 on y.
            float bobOffset = Mathf.Sin(StateNow * summon.FloatingConfig.BobFrequency) * summon.FloatingConfig.BobAmplitude * 0.5f;
            Vector3 desired = targetPos;
            desired.y += bobOffset;

            // 召唤物间偏移（hover 维持长程避让）
            if (MonoSingleton<SummonManager>.Instance != null)
            {
                desired.x += MonoSingleton<SummonManager>.Instance.GetSoftSeparationOffsetX(summon);
            }
            summon.SpringFollowTo(desired);
        }

        private void UpdateFacing(float directionX)
        {
            if (movement == null) return;

            // The ±0.1 dead zone keeps tiny horizontal deltas from flipping the facing; a flip
            // happens only when the direction opposes the current facing.
            if (directionX > 0.1f && movement.FacingDirection < 0)
                movement.Flip();
            else if (directionX < -0.1f && movement.FacingDirection > 0)
                movement.Flip();
        }

        // ==================== 悬停几何 ====================

        private const float HoverSafeMaxFactor = 0.85f;
        private const float HoverLateralBudgetFactor = 0.8f;
        private const float HoverExitHysteresis = 1.25f;

        private float stickySide;
        private const float SideStickyDeadZone = 0.15f;
        private bool wasInHover = false;

        /// <summary>
        /// Once hovering, the band widens by the exit factor at both ends. With Min 2 and Max 4,
        /// the summon must come inside the range to start hovering, but then keeps hovering from
        /// 1.6 up to 5, so small distance jitter cannot toggle hover.
        /// </summary>
        internal static bool ShouldHover(bool wasInHover, float distance, SummonComponent.FloatingAttackRange range)
        {
            if (!wasInHover) return range.Contains(distance);
            return distance <= range.Max * HoverExitHysteresis && distance >= range.Min / HoverExitHysteresis;
        }

        internal static Vector3 ComputeHoverPoint(
            Vector3 targetPos,
            float side,
            float preferredDistance,
            float spreadOffset,
            float followOffsetY,
            float bobOffset,
            SummonComponent.FloatingAttackRange range)
        {
            // A range Max of about zero disables clamping: the point is just the preferred
            // distance to the chosen side, with no vertical offset or bob.
            if (range.Max <= 0.01f)
            {
                return targetPos + new Vector3(side * preferredDistance, 0f, 0f);
            }

            // Worked example: Max 4 gives safeMax 3.4 and a lateral budget of 2.72. Side 1 with
            // preferred distance 3 clamps x to 2.72, and maxY becomes sqrt(11.56 - 7.3984) = 2.04.
            // So y is clamped into ±2.04 and the point never leaves the circle of radius 3.4.
            float safeMax = range.Max * HoverSafeMaxFactor;
            float lateralBudget = safeMax * HoverLateralBudgetFactor;
            float x = Mathf.Clamp(side * preferredDistance + spreadOffset, -lateralBudget, lateralBudget);
            float maxY = Mathf.Sqrt(Mathf.Max(0f, safeMax * safeMax - x * x));

            float y = Mathf.Clamp(followOffsetY + bobOffset, -maxY, maxY);
            Vector3 candidate = new Vector3(x, y, 0f);

            // Points that are too close are pushed out along their own direction. With Min 3.5 and
            // safeMax 3.4, using Min would break the safe circle, so PreferredDistance is used
            // instead.
            if (range.Min > 0f && candidate.magnitude < range.Min)
            {
                float targetDistance = range.Min <= safeMax ? range.Min : range.PreferredDistance;
                Vector3 direction = candidate;
                // A zero candidate falls back to the chosen side; if side is also 0, normalizing
                // yields zero and the target position itself is returned.
                if (direction.sqrMagnitude < 0.0001f)
                {
                    direction = new Vector3(side, 0f, 0f);
                }

                return targetPos + direction.normalized * targetDistance;
            }

            return targetPos + new Vector3(x, y, 0f);
        }
    }
}
