/*
 * Decides from the current navigation command frame whether a summon should jump, drop through a
 * one-way platform, or has reached a walk target. An explicit Jump or FallOneWay frame is answered
 * by whether that traversal is still unexecuted. Walk frames add obstacle and ledge checks for
 * jumping. Otherwise any active command or pending path query suppresses action, and only then do
 * the owner's ShouldJump or ShouldDropDown heuristics decide.
 */
using DALROVO;
using DALROVO.CoreSystem;
using DALROVO.PlatformNavigation;
using UnityEngine;

namespace DALROVO.Summon
{
    internal static class SummonCommandConditionPolicy
    {
        internal static bool HasJumpCommand(SummonComponent owner)
        {
            PlatformNavigationCommandFrame frame = owner.CurrentNavigationCommandFrame;
            if (frame.CommandType == PlatformNavigationCommandType.Jump)
            {
                return owner.HasUnexecutedNavigationTraversal(PlatformNavigationCommandType.Jump);
            }
            // While walking, a jump or fall already pending takes priority over starting a new
            // jump.
            if (frame.CommandType == PlatformNavigationCommandType.Walk && owner.HasPendingJumpOrFall())
            {
                return false;
            }

            if (frame.CommandType == PlatformNavigationCommandType.Walk)
            {
                CollisionSenses senses = owner.CommandPolicyCollisionSenses;
                Movement movement = owner.CommandPolicyMovement;
                if (senses != null && movement != null)
                {
                    // Probes 0.5 units ahead in the facing direction against all platform layers;
                    // a hit means something blocks the walk, so jump if allowed and nothing is
                    // overhead.
                    RaycastHit2D hit = senses.HorizontalCheck(movement.FacingDirection, 0.5f, senses.WhatIsAllPlatform);
                    if (hit.collider != null && owner.CanJump() && !owner.HasCeiling())
                    {
                        return true;
                    }
                }
                // Fallback: if there is no ground in facing direction and owner is above, try jumping toward it
                int dir = movement != null ? movement.FacingDirection : 1;
                if (!owner.HasGroundInDirection(dir, 0.5f) && owner.IsOwnerAbove() && owner.CanJump())
                {
                    return true;
                }
            }

            // Any active command still standing at this point vetoes the heuristic below.
            if (frame.HasCommand)
            {
                return false;
            }
            if (owner.HasPendingPathQuery())
            {
                return false;
            }
            return owner.ShouldJump();
        }

        internal static bool HasDropCommand(SummonComponent owner)
        {
            PlatformNavigationCommandFrame frame = owner.CurrentNavigationCommandFrame;
            if (frame.CommandType == PlatformNavigationCommandType.FallOneWay)
            {
                return owner.HasUnexecutedNavigationTraversal(PlatformNavigationCommandType.FallOneWay);
            }
            if (frame.HasCommand)
            {
                return false;
            }
            if (owner.HasPendingPathQuery())
            {
                return false;
            }
            return owner.ShouldDropDown();
        }

        internal static bool HasReachedOrPassedWalkTarget(PlatformNavigationCommandFrame frame, float currentX)
        {
            // A frame without a facing direction never counts as reached.
            if (frame.CommandType != PlatformNavigationCommandType.Walk || frame.FacingDirection == 0)
            {
                return false;
            }

            // Facing +1 with target x 5 and current x 5.2 gives delta -0.2, so the target counts
            // as passed; facing -1 instead needs delta of zero or more.
            float delta = frame.Target.x - currentX;
            if (frame.FacingDirection > 0)
            {
                return delta <= 0f;
            }
            return delta >= 0f;
        }
    }
}
