/*
 * Static queries over CoreManager.ActiveEntities that find enemies the autopilot may fight. Each
 * query walks every group's Enemy and BossEnemy sets and filters them through IsValidTarget, which
 * rejects destroyed, inactive, untargetable, friendly, dying or zero-health cores. The nearest and
 * immediate searches compare squared distances. The immediate search also requires a target within
 * attack distance and within the height tolerance. No state is kept between calls.
 */
using System.Collections.Generic;
using UnityEngine;
using DALROVO.CoreSystem;

namespace DALROVO
{
    public static class PlayerAutoPilotTargeting
    {
        public static List<Core> FindValidCombatTargets()
        {
            List<Core> result = new List<Core>();
            CollectValidCombatTargets(result);
            return result;
        }

        /// <summary>
        /// Clears the list first, so a reused list has its contents replaced. A null list returns
        /// without work. Order follows dictionary and hash-set enumeration, with Enemy entries
        /// before BossEnemy entries in each group, and is not sorted.
        /// </summary>
        public static void CollectValidCombatTargets(List<Core> result)
        {
            if (result == null)
            {
                return;
            }

            result.Clear();

            foreach (Dictionary<EntityType, HashSet<Core>> group in CoreManager.ActiveEntities.Values)
            {
                AddValidTargets(group, EntityType.Enemy, result);
                AddValidTargets(group, EntityType.BossEnemy, result);
            }
        }

        /// <summary>
        /// Returns the first valid core with a matching id; a matching core that fails
        /// IsValidTarget is reported as not found.
        /// </summary>
        public static bool TryFindValidCombatTargetByInstanceId(int instanceId, out Core target)
        {
            foreach (Dictionary<EntityType, HashSet<Core>> group in CoreManager.ActiveEntities.Values)
            {
                if (TryFindValidTargetInGroup(group, EntityType.Enemy, instanceId, out target)
                    || TryFindValidTargetInGroup(group, EntityType.BossEnemy, instanceId, out target))
                {
                    return true;
                }
            }

            target = null;
            return false;
        }

        /// <summary>
        /// Returns null when no valid target exists; on equal squared distance the first one found
        /// is kept.
        /// </summary>
        public static Core FindNearestEnemy(Vector3 origin)
        {
            Core nearest = null;
            float nearestSqr = float.PositiveInfinity;

            foreach (Dictionary<EntityType, HashSet<Core>> group in CoreManager.ActiveEntities.Values)
            {
                CheckGroup(group, EntityType.Enemy, origin, ref nearest, ref nearestSqr);
                CheckGroup(group, EntityType.BossEnemy, origin, ref nearest, ref nearestSqr);
            }

            return nearest;
        }

        private static void AddValidTargets(
            Dictionary<EntityType, HashSet<Core>> group,
            EntityType type,
            List<Core> result)
        {
            if (!group.TryGetValue(type, out HashSet<Core> candidates))
            {
                return;
            }

            foreach (Core candidate in candidates)
            {
                if (IsValidTarget(candidate))
                {
                    result.Add(candidate);
                }
            }
        }

        private static bool TryFindValidTargetInGroup(
            Dictionary<EntityType, HashSet<Core>> group,
            EntityType type,
            int instanceId,
            out Core target)
        {
            target = null;
            if (!group.TryGetValue(type, out HashSet<Core> candidates))
            {
                return false;
            }

            foreach (Core candidate in candidates)
            {
                if (IsValidTarget(candidate) && candidate.GetInstanceID() == instanceId)
                {
                    target = candidate;
                    return true;
                }
            }

            return false;
        }

        public static Core FindImmediateEnemy(Vector3 origin, PlayerAutoPilotSettings settings)
        {
            // A null settings passes an attack distance of 0, which makes every range check fail,
            // so the result is null.
            return FindImmediateEnemy(origin, settings, settings != null ? settings.AttackDistance : 0f);
        }

        public static Core FindImmediateEnemy(
            Vector3 origin,
            PlayerAutoPilotSettings settings,
            float attackDistance)
        {
            Core nearest = null;
            float nearestSqr = float.PositiveInfinity;

            foreach (Dictionary<EntityType, HashSet<Core>> group in CoreManager.ActiveEntities.Values)
            {
                CheckImmediateGroup(group, EntityType.Enemy, origin, settings, attackDistance, ref nearest, ref nearestSqr);
                CheckImmediateGroup(group, EntityType.BossEnemy, origin, settings, attackDistance, ref nearest, ref nearestSqr);
            }

            return nearest;
        }

        private static void CheckGroup(
            Dictionary<EntityType, HashSet<Core>> group,
            EntityType type,
            Vector3 origin,
            ref Core nearest,
            ref float nearestSqr)
        {
            if (!group.TryGetValue(type, out HashSet<Core> candidates))
            {
                return;
            }

            foreach (Core candidate in candidates)
            {
                if (!IsValidTarget(candidate))
                {
                    continue;
                }

                float sqr = (candidate.Position - origin).sqrMagnitude;
                if (sqr < nearestSqr)
                {
                    nearest = candidate;
                    nearestSqr = sqr;
                }
            }
        }

        private static void CheckImmediateGroup(
            Dictionary<EntityType, HashSet<Core>> group,
            EntityType type,
            Vector3 origin,
            PlayerAutoPilotSettings settings,
            float attackDistance,
            ref Core nearest,
            ref float nearestSqr)
        {
            if (!group.TryGetValue(type, out HashSet<Core> candidates))
            {
                return;
            }

            foreach (Core candidate in candidates)
            {
                if (!IsValidTarget(candidate)
                    || !IsImmediateCombatTarget(origin, candidate.Position, settings, attackDistance))
                {
                    continue;
                }

                // Origin is a Vector3 here but is passed to a Vector2 parameter for the range
                // test, so that test ignores z while this ranking distance includes it.
                float sqr = (candidate.Position - origin).sqrMagnitude;
                if (sqr < nearestSqr)
                {
                    nearest = candidate;
                    nearestSqr = sqr;
                }
            }
        }

        public static bool IsImmediateCombatTarget(
            Vector2 origin,
            Vector2 targetPosition,
            PlayerAutoPilotSettings settings)
        {
            return IsImmediateCombatTarget(
                origin,
                targetPosition,
                settings,
                settings != null ? settings.AttackDistance : 0f);
        }

        /// <summary>
        /// Distance is full Euclidean, including the vertical part, and height is also checked
        /// separately. With attack 3 and tolerance 0.9, delta (2, 0.5) passes, but delta (0, 1.5)
        /// fails on height despite being only 1.5 away.
        /// </summary>
        public static bool IsImmediateCombatTarget(
            Vector2 origin,
            Vector2 targetPosition,
            PlayerAutoPilotSettings settings,
            float attackDistance)
        {
            // A null settings or a non-positive attack distance always yields false.
            if (settings == null || attackDistance <= 0f)
            {
                return false;
            }

            Vector2 delta = targetPosition - origin;
            return delta.magnitude <= attackDistance
                && Mathf.Abs(delta.y) <= settings.AttackHeightTolerance;
        }

        public static bool IsValidTarget(Core core)
        {
            // The !core test uses Unity's Object bool conversion, which also rejects destroyed
            // instances, not just null.
            if (!core || !core.Root || !core.Root.activeInHierarchy || !core.IsCombatTargetable
                || core.IsFriendly)
            {
                return false;
            }

            // Cores lacking a Death or Stats component pass these checks, since only a present
            // component can disqualify a core.
            if (core.TryGetCoreComponent(out Death death) && death.IsDying)
            {
                return false;
            }

            // Health of exactly 0 counts as dead.
            return !(core.TryGetCoreComponent(out Stats stats)
                && stats.Health.CurrentValue <= 0f);
        }
    }
}
