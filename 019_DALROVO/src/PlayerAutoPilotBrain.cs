/*
 * Turns one frame of context into a virtual input frame for the auto-pilot player. With a target,
 * BuildCombatFrame picks, in priority order, a dash, an approach move, then attacks with an
 * optional close-range retreat. Without a target it hands off to BuildNavigationFrame, which walks
 * toward a navigation point and pulses interact near it. Timers are compared against context.Time,
 * so the caller must keep the last-use times up to date.
 */
using UnityEngine;

namespace DALROVO
{
    public static class PlayerAutoPilotBrain
    {
        public static PlayerAutoPilotInputFrame BuildCombatFrame(PlayerAutoPilotContext context)
        {
            if (!context.HasTarget)
            {
                return BuildNavigationFrame(context);
            }

            PlayerAutoPilotSettings settings = context.Settings ?? PlayerAutoPilotSettings.Default;
            Vector2 toTarget = context.TargetPosition - context.PlayerPosition;
            float distance = toTarget.magnitude;
            Vector2 dir = distance > 0.001f ? toTarget.normalized : Vector2.zero;
            // Only the horizontal side of the target is kept; a target exactly above or below (x
            // of 0) counts as the right side.
            Vector2 targetSide = new Vector2(toTarget.x >= 0f ? 1f : -1f, 0f);

            PlayerAutoPilotInputFrame frame = PlayerAutoPilotInputFrame.Empty;

            // A context value of zero or less falls back to the matching settings value.
            float attackDistance = context.AttackDistance > 0f ? context.AttackDistance : settings.AttackDistance;
            float stopDistance = context.StopDistance > 0f ? context.StopDistance : settings.StopDistance;
            float threatDashDistance = context.ThreatDashDistance > 0f ? context.ThreatDashDistance : settings.ThreatDashDistance;
            float dashInterval = context.DashInterval > 0f ? context.DashInterval : settings.DashInterval;
            float primaryChargeHold = context.PrimaryChargeHoldDuration > 0f ? context.PrimaryChargeHoldDuration : settings.PrimaryChargeHoldDuration;

            bool targetAlignedY = Mathf.Abs(toTarget.y) <= settings.AttackHeightTolerance;

            // Defensive retreat: away from the current target, falling back to
            // the opposite-of-target x sign when the caller did not supply one.
            Vector2 defensiveDir = context.DefensiveRetreatDirection != 0
                ? new Vector2(context.DefensiveRetreatDirection > 0 ? 1f : -1f, 0f)
                : -targetSide;

            // Both the dash interval since the last dash and the retry interval since the last
            // dash request must have passed.
            bool dashCooldownReady = context.Time >= context.LastDashTime + dashInterval
                                     && context.Time >= context.LastDashRequestTime + settings.DashRetryInterval;

            bool canDefensiveDash = dashCooldownReady && targetAlignedY;

            // Low health or defensive spacing dashes along the retreat direction;
            // otherwise a close-range dash dodges through toward the target side.
            bool lowHealth = context.HealthPercent > 0f && context.HealthPercent <= settings.LowHealthDashPercent;

            bool wantsThreatDash = canDefensiveDash && (lowHealth || context.UseDefensiveCombatSpacing)
                                   && !context.DefensiveRetreatBlocked
                                   && distance <= threatDashDistance;
            // Since && binds tighter than ||, there are two alternatives. One is a plain close
            // dodge toward the target, with neither low health nor defensive spacing. The other is
            // a defensive-spacing dash when retreat is blocked and the target is inside stop
            // distance.
            bool wantsCloseRangeDash = canDefensiveDash
                                       && (!lowHealth
                                           && !context.UseDefensiveCombatSpacing
                                           && distance <= settings.DodgeThroughThreatDistance
                                           || context.UseDefensiveCombatSpacing
                                           && context.DefensiveRetreatBlocked
                                           && distance <= stopDistance);

            // A dash returns at once, so no attack, skill or ultimate is pressed in that frame.
            if (!context.SuppressDodgeDash && (wantsThreatDash || wantsCloseRangeDash))
            {
                frame.HasMove = true;
                frame.Move = wantsThreatDash ? defensiveDir : targetSide;
                frame.Dash = true;
                return frame;
            }

            // When out of reach or outside the height tolerance, the frame only moves straight at
            // the target, y included.
            if (distance > attackDistance || !targetAlignedY)
            {
                frame.HasMove = true;
                frame.Move = dir;
                return frame;
            }

            // When too close without defensive spacing, the player backs away from the target but
            // does not return, so attacks still follow in the same frame.
            if (!context.SuppressCloseRangeRetreat
                && distance < stopDistance
                && !context.UseDefensiveCombatSpacing)
            {
                frame.HasMove = true;
                frame.Move = -dir;
            }

            if (settings.UseChargedPrimaryAttack)
            {
                // Inside the release window the primary is left unpressed and skills are skipped;
                // defensive spacing may still retreat.
                if (context.Time < context.PrimaryChargeReleaseUntil)
                {
                    if (context.UseDefensiveCombatSpacing && !context.SuppressCloseRangeRetreat
                        && !context.DefensiveRetreatBlocked
                        && distance < stopDistance)
                    {
                        frame.HasMove = true;
                        frame.Move = defensiveDir;
                    }

                    return frame;
                }

                bool chargeHoldComplete = context.IsPrimaryCharging
                                          && context.Time >= context.PrimaryChargeStartTime + primaryChargeHold;
                // Once charging and either reported ready or held for the hold duration, the frame
                // returns with the primary unpressed.
                if (context.IsPrimaryCharging && (context.IsPrimaryChargeReady || chargeHoldComplete))
                {
                    return frame;
                }

                frame.PrimaryAttack = true;
            }
            else
            {
                frame.PrimaryAttack = true;
            }

            if (context.Time >= context.LastSkillTime + settings.SkillInterval)
            {
                frame.Skill = true;
            }

            if (context.Time >= context.LastUltimateTime + settings.UltimateInterval)
            {
                frame.Ultimate = true;
            }

            return frame;
        }

        private static PlayerAutoPilotInputFrame BuildNavigationFrame(PlayerAutoPilotContext context)
        {
            if (!context.HasNavigationTarget)
            {
                return PlayerAutoPilotInputFrame.Empty;
            }

            PlayerAutoPilotSettings settings = context.Settings ?? PlayerAutoPilotSettings.Default;
            // With exit navigation disabled in settings, the result is an empty frame even when a
            // target point exists.
            if (!settings.EnableExitNavigation)
            {
                return PlayerAutoPilotInputFrame.Empty;
            }

            Vector2 moveTarget = context.HasNavigationMoveTarget ? context.NavigationMoveTargetPosition : context.NavigationTargetPosition;
            Vector2 interactTarget = context.HasNavigationInteractTarget ? context.NavigationInteractTargetPosition : context.NavigationTargetPosition;
            Vector2 toTarget = moveTarget - context.PlayerPosition;
            float distance = toTarget.magnitude;
            Vector2 dir = distance > 0.001f ? toTarget.normalized : Vector2.zero;
            float interactDistance = Vector2.Distance(context.PlayerPosition, interactTarget);

            PlayerAutoPilotInputFrame frame = PlayerAutoPilotInputFrame.Empty;
            // With separate move and interact points, walking stops at the larger of the two
            // distances; settings of 0.5 and 1.5 stop at 1.5.
            float moveStopDistance = context.HasNavigationMoveTarget && context.HasNavigationInteractTarget
                ? Mathf.Max(settings.NavigationStopDistance, settings.ExitInteractDistance)
                : settings.NavigationStopDistance;
            bool movedTowardTarget = distance > moveStopDistance;
            if (movedTowardTarget)
            {
                frame.HasMove = true;
                frame.Move = dir;
            }

            bool interactReady = interactDistance <= settings.ExitInteractDistance;
            // Interact pulses at most once per pulse interval, when walking has stopped or the
            // interact point is already within reach.
            if ((!movedTowardTarget || interactReady)
                && context.Time >= context.LastInteractTime + settings.InteractPulseInterval)
            {
                frame.Interact = true;
            }

            return frame;
        }
    }
}
