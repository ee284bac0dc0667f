/*
 * Decides where a summon navigates and when it retargets. A floating summon that is moving and has
 * not yet reached its orbit keeps its current target. Otherwise its own combat target comes first,
 * then the owner's position, which is dropped to the ground below when the owner jumps in place.
 * Projection and edge lookups delegate to the summon's own navigation helpers.
 */
using UnityEngine;
using DALROVO.FSMSystem;

namespace DALROVO.Summon
{
    internal static class SummonNavigationTargetPolicy
    {
        internal static bool ShouldUpdateTarget(SummonComponent owner)
        {
            // Retargeting is suppressed only when all three hold: floating, in the Move state, and
            // not yet at orbit.
            if (owner.IsFloating
                && owner.Core.CurrentStateType == StateType.Move
                && !owner.FloatingReachedOrbit)
            {
                return false;
            }

            return true;
        }

        internal static bool TryGetNavigationTarget(SummonComponent owner, out Vector3 rawTarget)
        {
            if (owner.HasTarget && owner.Core.CurrentTarget != null)
            {
                rawTarget = owner.Core.CurrentTarget.position;
                return true;
            }

            // Without a combat target, the summon follows the owner; with neither, this reports no
            // target.
            if (owner.HasOwner)
            {
                if (owner.NavigationIsOwnerJumpingInPlace())
                {
                    // The x and z stay at the owner's position while y drops to the ground below,
                    // so a hop in place does not lift the goal.
                    var groundY = owner.NavigationOwnerGroundY();
                    rawTarget = new Vector3(owner.OwnerTransform.position.x, groundY, owner.OwnerTransform.position.z);
                }
                else
                {
                    rawTarget = owner.OwnerTransform.position;
                }

                return true;
            }

            rawTarget = default;
            return false;
        }

        internal static Vector3 ProjectNavigationTargetToGround(SummonComponent owner, Vector3 rawTarget)
        {
            return owner.NavigationGroundPosition(rawTarget);
        }

        internal static Vector2? GetNavigationEdgePositionForJump(SummonComponent owner)
        {
            return owner.NavigationEdgePositionForJump();
        }

        internal static bool ShouldLogNavigationNoPathWarning(SummonComponent owner, bool isDoingDetour)
        {
            // Warns only in debug mode, and only when no listed situation (being airborne, the
            // owner airborne or below, standing directly under the target platform, or a detour)
            // already explains the missing path.
            return owner.NavigationDebugPathfinding
                   && !owner.IsInAir
                   && owner.NavigationIsOwnerGrounded()
                   && !owner.NavigationIsDirectlyBelowTargetPlatform()
                   && !isDoingDetour
                   && !owner.NavigationIsOwnerBelow();
        }
    }
}
