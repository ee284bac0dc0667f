/*
 * Answers two state-machine questions for a floating summon. The first is whether it is within
 * half a unit of its orbit point, and the second is whether its distance to the target's damage
 * position falls within the resolved attack band. Both return false for non-floating summons or
 * when no settings exist.
 */
using UnityEngine;
using DALROVO.CoreSystem;

namespace DALROVO.Summon
{
    internal static class SummonFloatingStateQueryPolicy
    {
        internal static bool FloatingReachedOrbit(SummonComponent owner)
        {
            if (!owner.IsFloating || !owner.HasOwner || owner.FloatingConfig == null)
            {
                return false;
            }

            Vector3 orbitPos = owner.GetOrbitPosition();
            return Vector3.Distance(owner.Core.Position, orbitPos) < 0.5f;
        }

        internal static bool FloatingInAttackRange(SummonComponent owner)
        {
            if (!owner.IsFloating || !owner.HasTarget || owner.FloatingConfig == null)
            {
                return false;
            }

            if (!owner.Core.TryGetCurrentTargetDamagePosition(out Vector3 targetPos))
            {
                return false;
            }

            // Distance is measured in 2D, so differences in depth do not push the target out of
            // range.
            float distance = Vector2.Distance(owner.Core.Position, targetPos);
            SummonComponent.FloatingAttackRange attackRange = owner.GetFloatingAttackRange();
            return attackRange.Contains(distance);
        }
    }
}
