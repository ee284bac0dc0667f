/*
 * Chooses and queries combat targets for summons. SelectBestTarget tries the owner's top aggro
 * threat, then the owner's current target, then the nearest valid enemy within aggro range.
 * Floating summons also need line of sight and must keep the target within leash distance of the
 * owner. Every candidate passes IsValidCoreTarget, which rejects self, untargetable, inactive,
 * disallowed-type, dying and zero-health Cores. The overlap queries share one static 32-slot
 * buffer.
 */
using System.Collections.Generic;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using UnityEngine;

namespace DALROVO.Summon
{
    public static class SummonTargetSelector
    {
        private const int ColliderBufferSize = 32;

        /// <summary>
        /// Shared by both overlap queries, so each call returns at most 32 colliders and overwrites
        /// the previous call's results.
        /// </summary>
        private static readonly Collider2D[] _colliderBuffer = new Collider2D[ColliderBufferSize];
        /// <summary>
        /// Only colliders on the NPC and Damageable layers are found by the overlap queries.
        /// </summary>
        private static readonly int EnemyLayerMask = LayerMask.GetMask("NPC", "Damageable");
        /// <summary>
        /// Applies whenever a caller passes no type list or an empty one.
        /// </summary>
        private static readonly EntityType[] DefaultTargetEntityTypes =
        {
            EntityType.Enemy,
            EntityType.BossEnemy,
            EntityType.Dummy
        };

        public static Transform SelectBestTarget(SummonComponent summon)
        {
            if (summon == null || summon.Core == null)
            {
                return null;
            }

            Vector3 summonPos = summon.Core.Position;
            bool isFloating = summon.IsFloating;
            var targetEntityTypes = summon.TargetEntityTypes;
            // With no owner, leash distance is measured from the summon itself.
            Vector3 ownerPos = summon.HasOwner ? summon.OwnerTransform.position : summonPos;
            // Ground summons get an unlimited leash. For example, a floating summon with
            // MaxLeashDistance 8 and its owner at x=0 rejects a threat at x=10, and the search
            // falls through to the next source.
            float maxLeashDistance = isFloating ? summon.MaxLeashDistance : float.MaxValue;

            if (summon.OwnerTransform != null && AggroManager.Instance != null)
            {
                Transform topThreat = AggroManager.Instance.GetTopThreat(summon.OwnerTransform);
                if (IsValidTarget(topThreat, summon.Core, targetEntityTypes)
                    && (!isFloating || HasLineOfSight(summonPos, topThreat.position))
                    && Vector2.Distance(ownerPos, topThreat.position) <= maxLeashDistance)
                {
                    return topThreat;
                }
            }

            if (summon.OwnerCore?.CurrentTarget != null)
            {
                Transform ownerTarget = summon.OwnerCore.CurrentTarget;
                if (IsValidTarget(ownerTarget, summon.Core, targetEntityTypes)
                    && (!isFloating || HasLineOfSight(summonPos, ownerTarget.position))
                    && Vector2.Distance(ownerPos, ownerTarget.position) <= maxLeashDistance)
                {
                    return ownerTarget;
                }
            }

            // The fallback nearest-enemy search uses the same line-of-sight and leash rules,
            // measured from the owner position.
            return FindNearestEnemy(
                summonPos,
                summon.AggroRange,
                summon.Core,
                isFloating,
                ownerPos,
                maxLeashDistance,
                targetEntityTypes
            );
        }

        public static bool IsValidTarget(Transform target, Core self)
        {
            // A null type list falls back to the default Enemy, BossEnemy and Dummy set.
            return IsValidTarget(target, self, null);
        }

        public static bool IsValidTarget(Transform target, Core self, IReadOnlyList<EntityType> targetEntityTypes)
        {
            return TryGetValidTargetCore(target, self, targetEntityTypes, out _);
        }

        public static bool TryGetValidTargetCore(
            Transform target,
            Core self,
            IReadOnlyList<EntityType> targetEntityTypes,
            out Core targetCore)
        {
            targetCore = null;

            if (target == null)
            {
                return false;
            }

            // Inactive target objects are rejected before any Core lookup.
            if (!target.gameObject.activeInHierarchy)
            {
                return false;
            }

            Core core = target.GetCore();
            if (!IsValidCoreTarget(core, self, targetEntityTypes))
            {
                return false;
            }

            targetCore = core;
            return true;
        }

        private static bool IsValidCoreTarget(Core targetCore, Core self, IReadOnlyList<EntityType> targetEntityTypes)
        {
            if (targetCore == null)
            {
                return false;
            }

            if (targetCore == self)
            {
                return false;
            }

            if (!targetCore.IsCombatTargetable)
            {
                return false;
            }

            if (targetCore.Root == null || !targetCore.Root.activeInHierarchy)
            {
                return false;
            }

            if (!IsAllowedTargetType(targetCore, targetEntityTypes))
            {
                return false;
            }

            if (targetCore.TryGetCoreComponent<Death>(out Death death) && death.IsDying)
            {
                return false;
            }

            // Health at or below zero disqualifies a target even when no Death component reports
            // dying.
            if (targetCore.TryGetCoreComponent<Stats>(out Stats stats) && stats.Health.CurrentValue <= 0f)
            {
                return false;
            }

            return true;
        }

        private static bool IsAllowedTargetType(Core targetCore, IReadOnlyList<EntityType> targetEntityTypes)
        {
            // The property pattern treats null and empty lists alike.
            var allowedTypes = targetEntityTypes is { Count: > 0 }
                ? targetEntityTypes
                : DefaultTargetEntityTypes;

            for (int i = 0; i < allowedTypes.Count; i++)
            {
                if (targetCore.EntityType == allowedTypes[i])
                {
                    return true;
                }
            }

            return false;
        }

        public static Transform FindNearestEnemy(
            Vector3 position,
            float range,
            Core self,
            bool checkLoS = false,
            Vector3 ownerPos = default,
            float maxLeash = float.MaxValue,
            IReadOnlyList<EntityType> targetEntityTypes = null
        )
        {
            int hitCount = Physics2D.OverlapCircleNonAlloc(position, range, _colliderBuffer, EnemyLayerMask);

            Transform nearestEnemy = null;
            float minDistanceSq = float.MaxValue;

            for (int i = 0; i < hitCount; i++)
            {
                Collider2D col = _colliderBuffer[i];
                if (col == null) continue;

                // Several colliders may share one Core. Repeats do no harm here because only a
                // strictly closer distance replaces the current best.
                Core enemyCore = col.GetComponentInParent<Core>();
                if (enemyCore == null) continue;
                if (!IsValidCoreTarget(enemyCore, self, targetEntityTypes)) continue;
                if (checkLoS && !HasLineOfSight(position, enemyCore.Position)) continue;
                // With the default maxLeash of float.MaxValue, this test never rejects anyone.
                if (Vector2.Distance(ownerPos, enemyCore.Position) > maxLeash) continue;

                // Distances are compared squared and in 2D, so z is ignored. The returned
                // transform is the Core's Root, not the collider hit.
                float distanceSq = ((Vector2)(position - enemyCore.Position)).sqrMagnitude;
                if (distanceSq < minDistanceSq)
                {
                    minDistanceSq = distanceSq;
                    nearestEnemy = enemyCore.Root.transform;
                }
            }

            return nearestEnemy;
        }

        public static List<Core> FindEnemiesInRange(
            Vector3 position,
            float range,
            Core self,
            IReadOnlyList<EntityType> targetEntityTypes = null
        )
        {
            // Each call allocates a new list. The Contains check removes repeats when one Core
            // owns several hit colliders.
            var enemies = new List<Core>();
            int hitCount = Physics2D.OverlapCircleNonAlloc(position, range, _colliderBuffer, EnemyLayerMask);

            for (int i = 0; i < hitCount; i++)
            {
                Collider2D col = _colliderBuffer[i];
                if (col == null) continue;

                Core enemyCore = col.GetComponentInParent<Core>();
                if (enemyCore == null) continue;
                if (!IsValidCoreTarget(enemyCore, self, targetEntityTypes)) continue;
                if (enemies.Contains(enemyCore)) continue;

                enemies.Add(enemyCore);
            }

            return enemies;
        }

        public static bool IsTargetInAttackRange(SummonComponent summon, float attackRange)
        {
            if (summon == null || !summon.HasTarget)
            {
                return false;
            }

            // The comparison is 2D and inclusive. A target exactly 3 units away with attackRange 3
            // counts as in range.
            return Vector2.Distance(
                    summon.Core.Position,
                    summon.Core.CurrentTarget.position
                )
                    <= attackRange;
        }

        public static Vector2 GetDirectionToTarget(SummonComponent summon)
        {
            if (summon == null || !summon.HasTarget)
            {
                return Vector2.zero;
            }

            // Normalized to unit length. If target and summon share a position, the result is
            // Vector2.zero.
            return ((Vector2)(summon.Core.CurrentTarget.position - summon.Core.Position)).normalized;
        }

        public static Vector2 GetDirectionToOwner(SummonComponent summon)
        {
            if (summon == null || !summon.HasOwner)
            {
                return Vector2.zero;
            }

            return ((Vector2)(summon.OwnerTransform.position - summon.Core.Position)).normalized;
        }

        public static bool HasLineOfSight(Vector3 from, Vector3 targetPos)
        {
            // Only the solid platform layer blocks sight, so other summons and enemies never do.
            RaycastHit2D hit = Physics2D.Linecast(
                from,
                targetPos,
                CollisionSenses.SolidPlatformLayer
            );

            // A hit reported at zero distance counts as clear, as does no hit at all.
            return hit.collider == null || hit.distance <= 0;
        }
    }
}
