/*
 * Decides whether a grounded summon should turn around. NeedsTurn first applies the CanTurnNow
 * gates, then picks one reason by priority. A horizontal navigation command's facing comes first,
 * then a target behind, then any other command, and finally the owner behind unless the summon is
 * near the owner. "Behind" means more than 0.5 units along x opposite the facing, so anything
 * within 0.5 units on x never triggers a turn.
 */
using DALROVO.CoreSystem;
using DALROVO.PlatformNavigation;
using UnityEngine;

namespace DALROVO.Summon
{
    internal static class SummonTurnConditionPolicy
    {
        internal static bool IsOwnerInBack(SummonComponent owner)
        {
            if (!owner.HasOwner)
            {
                return false;
            }

            Movement movement = owner.TurnPolicyMovement;
            if (movement == null)
            {
                return false;
            }

            // For example, with the owner at x=3 and the summon at x=2 facing -1, xDiff is 1 >
            // 0.5, so the owner is behind.
            float xDiff = owner.OwnerTransform.position.x - owner.Core.Position.x;
            return (xDiff > 0.5f && movement.FacingDirection < 0)
                   || (xDiff < -0.5f && movement.FacingDirection > 0);
        }

        internal static bool IsTargetInBack(SummonComponent owner)
        {
            if (!owner.HasTarget || owner.Core.CurrentTarget == null)
            {
                return false;
            }

            Movement movement = owner.TurnPolicyMovement;
            if (movement == null)
            {
                return false;
            }

            float xDiff = owner.Core.CurrentTarget.position.x - owner.Core.Position.x;
            return (xDiff > 0.5f && movement.FacingDirection < 0)
                   || (xDiff < -0.5f && movement.FacingDirection > 0);
        }

        internal static bool NeedsTurn(SummonComponent owner)
        {
            if (!CanTurnNow(owner))
            {
                return false;
            }

            PlatformNavigationCommandFrame command = owner.CurrentNavigationCommandFrame;
            if (command.CommandType == PlatformNavigationCommandType.MoveHorizontal)
            {
                return ShouldTurnForPathfinding(owner);
            }

            if (owner.HasTarget)
            {
                return IsTargetInBack(owner);
            }

            // At this point the command is not MoveHorizontal, so ShouldTurnForPathfinding returns
            // false. Any such command therefore blocks the owner check.
            if (command.HasCommand)
            {
                return ShouldTurnForPathfinding(owner);
            }

            if (owner.IsNearOwner)
            {
                return false;
            }

            return IsOwnerInBack(owner);
        }

        private static bool CanTurnNow(SummonComponent owner)
        {
            if (owner.SummonNow - owner.LastTurnTime < owner.TurnPolicyTurnCooldown)
            {
                return false;
            }

            if (owner.IsInAir)
            {
                return false;
            }

            // The extra 0.2 s pads the jump cooldown. With JumpCooldown 0.5 and the last jump at
            // 10.0, turning waits until SummonNow reaches 10.7.
            if (owner.SummonNow - owner.LastJumpTime < owner.JumpCooldown + 0.2f)
            {
                return false;
            }

            PlatformNavigationCommandFrame command = owner.CurrentNavigationCommandFrame;
            // && binds tighter than ||, so the MoveHorizontal exemption covers only
            // HasPendingJumpOrFall. A jump or drop command blocks turning whatever the command
            // type.
            if (owner.HasJumpCommand
                || owner.HasDropCommand
                || owner.HasPendingJumpOrFall()
                   && command.CommandType != PlatformNavigationCommandType.MoveHorizontal)
            {
                return false;
            }

            return true;
        }

        private static bool ShouldTurnForPathfinding(SummonComponent owner)
        {
            PlatformNavigationCommandFrame command = owner.CurrentNavigationCommandFrame;
            if (!command.HasCommand)
            {
                return false;
            }

            if (command.CommandType != PlatformNavigationCommandType.MoveHorizontal)
            {
                return false;
            }

            // A zero facing in the command means no preferred direction, so no turn is requested.
            int pathDirection = command.FacingDirection;
            if (pathDirection == 0)
            {
                return false;
            }

            Movement movement = owner.TurnPolicyMovement;
            return movement != null && movement.FacingDirection != pathDirection;
        }
    }
}
