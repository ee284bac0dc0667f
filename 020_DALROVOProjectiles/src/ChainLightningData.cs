/*
 * Picks the next chain-lightning target from a batch of 2D physics hits and holds the chain's
 * tunable settings. Select filters each hit's Core by owner, activity, targetability, visit
 * history or a locked target, range, aim cone and line of sight. It then keeps the candidate with
 * the lowest distance score and returns its index, or -1. TryUseLockedHit rechecks an earlier hit
 * against the same target and, if it still holds, moves its centroid and point to the current
 * origin. ChainLightningData exposes the serialized values together with clamped Resolved
 * versions.
 */
using System.Collections;
using System.Collections.Generic;
using DALROVO.CoreSystem;
using DALROVO.ModifierSystem;
using DALROVO.Utilities;
using DALROVO.Weapons;
using UnityEngine;
using Array = System.Array;

namespace DALROVO.Projectiles
{
    public static class ChainLightningTargeting
    {
        /// <summary>
        /// Public entry point that runs the full selection with no per-call duplicate tracking set.
        /// </summary>
        public static int Select(RaycastHit2D[] hits, int count, Core owner,
            HashSet<Core> visited, Vector2 origin, Vector2 aim, float range,
            float halfAngle, LayerMask blockers, Core requiredTarget = null)
        {
            return Select(hits, count, owner, visited, origin, aim, range, halfAngle, blockers,
                requiredTarget, null);
        }

        internal static int Select(IList<RaycastHit2D> hits, int count, Core owner,
            HashSet<Core> visited, Vector2 origin, Vector2 aim, float range,
            float halfAngle, LayerMask blockers, Core requiredTarget, HashSet<Core> evaluated)
        {
            // The evaluated set only dedupes within one call, so it is cleared before scanning.
            evaluated?.Clear();
            bool requiresLocked = requiredTarget is not null;
            // A non-null reference that Unity reports as false, such as a destroyed object, means
            // the lock can never be met, so no index is returned.
            if (requiresLocked && !requiredTarget)
            {
                return -1;
            }

            int best = -1;
            float bestScore = float.PositiveInfinity;
            // A candidate passes only if its direction's dot product with the aim is at least this
            // cosine. For example, 65° gives about 0.42, and 180° gives -1, so every direction
            // passes.
            float cosine = Mathf.Cos(halfAngle * Mathf.Deg2Rad);
            // An aim shorter than about 0.03 units (squared 0.001) has no usable direction, so the
            // search falls back to world right.
            Vector2 direction = aim.sqrMagnitude > 0.001f ? aim.normalized : Vector2.right;

            for (int index = 0; index < count; index++)
            {
                RaycastHit2D hit = hits[index];
                if (!hit.collider) continue;
                Core target = PhysicUtilities.GetCore(hit);
                if (!target || target == owner || !target.gameObject.activeInHierarchy
                    || !target.IsCombatTargetable || !target.CanReceiveDamage)
                {
                    continue;
                }
                // With a lock, only the locked core is accepted, and the visited set is ignored.
                // Without one, cores already chained are skipped.
                if (requiresLocked ? target != requiredTarget : visited.Contains(target))
                {
                    continue;
                }
                // Several colliders can resolve to the same Core. Only the first hit index for
                // each core is scored.
                if (evaluated != null && !evaluated.Add(target))
                {
                    continue;
                }
                Vector2 offset = (Vector2)target.DamagePosition - origin;
                float distance = offset.magnitude;
                if (distance > range) continue;
                // A target sitting on the origin counts as perfectly aligned, which avoids
                // dividing by zero.
                float alignment = distance > 0.001f ? Vector2.Dot(direction, offset / distance) : 1f;
                if (alignment < cosine) continue;
                // An empty blocker mask skips the linecast, so walls never stop the chain.
                if (blockers.value != 0 && Physics2D.Linecast(origin,
                        target.DamagePosition, blockers).collider) continue;

                // Off-axis targets are penalised by up to three times their distance. A target at
                // 4 with alignment 0.5 scores 4 × (1 + 0.5 × 2) = 8, so one straight ahead at 6
                // wins. At a 180° half-angle, only distance counts.
                float score = distance * (halfAngle < 180f ? 1f + (1f - alignment) * 2f : 1f);
                // The comparison is strict, so on equal scores the earliest hit index is kept.
                if (score < bestScore)
                {
                    bestScore = score;
                    best = index;
                }
            }
            return best;
        }

        /// <summary>
        /// Returns true only if the hit's collider is still enabled, active, on a target layer,
        /// allowed by trigger query settings and still resolves to the target, with the target in
        /// range and not blocked. The caller's hit struct is rewritten only on success.
        /// </summary>
        internal static bool TryUseLockedHit(ref RaycastHit2D hit, Core target, Core owner,
            Vector2 origin, float range, LayerMask targets, LayerMask blockers)
        {
            Collider2D locked = hit.collider;
            if (!target || target == owner || !target.gameObject.activeInHierarchy
                || !target.IsCombatTargetable || !target.CanReceiveDamage
                || !locked || !locked.enabled || !locked.gameObject.activeInHierarchy
                || (targets.value & 1 << locked.gameObject.layer) == 0
                || (locked.isTrigger && !Physics2D.queriesHitTriggers)
                || PhysicUtilities.GetCore(hit) != target
                || Vector2.Distance(origin, target.DamagePosition) > range)
                return false;

            // Range is checked again against the nearest point on the collider, not just the
            // damage position. That point becomes the hit point reported to the caller.
            Vector2 point = locked.ClosestPoint(origin);
            if (Vector2.Distance(origin, point) > range || blockers.value != 0 && Physics2D.Linecast(origin,
                    target.DamagePosition, blockers).collider)
                return false;
            hit.centroid = origin;
            hit.point = point;
            return true;
        }
    }

    [System.Serializable]
    public sealed class ChainLightningData : ProjectileComponentData<ChainLightning>
    {
        [field: SerializeField, Min(0f), Tooltip("重复目标的独立命中间隔；0 沿用普通跳跃间隔。")]
        public float RepeatHopInterval { get; private set; }

        [field: SerializeField] public bool RepeatSameTarget { get; private set; }

        [field: SerializeField, Tooltip("沿用投射物穿透次数与额外单体命中词条；关闭时保留独立试验参数。")]
        public bool UseProjectileModifiers { get; private set; }

        [field: SerializeField, Min(0), Tooltip("迁移旧闪电链的穿透上限，同样应用穿透词条；0 表示没有单独的穿透上限。")]
        public int PenetrationLimit { get; private set; }

        public override int GetOrder()
        {
            return -1;
        }

        /// <summary>
        /// The Resolved values clamp the serialized ones into fixed ranges. For example, MaxTargets
        /// 0 becomes 1 and 40 becomes 16.
        /// </summary>
        public float ResolvedFirstRange => Mathf.Clamp(FirstRange, 0.1f, 30f);
        public float ResolvedLinkRange => Mathf.Clamp(LinkRange, 0.1f, 20f);
        public float ResolvedAimHalfAngle => Mathf.Clamp(AimHalfAngle, 1f, 180f);
        public int ResolvedMaxTargets => Mathf.Clamp(MaxTargets, 1, 16);
        public float ResolvedHopInterval => Mathf.Clamp(HopInterval, 0.01f, 0.25f);
        /// <summary>
        /// A repeat interval of 0 falls back to the normal hop interval. Otherwise it is clamped
        /// the same way, so 0.5 becomes 0.25.
        /// </summary>
        public float ResolvedRepeatHopInterval => RepeatHopInterval > 0f
            ? Mathf.Clamp(RepeatHopInterval, 0.01f, 0.25f)
            : ResolvedHopInterval;
        /// <summary>
        /// These are the default raw values before clamping, and each already lies inside its
        /// resolved range.
        /// </summary>
        [field: SerializeField] public float FirstRange { get; private set; } = 12f;
        [field: SerializeField] public float LinkRange { get; private set; } = 7f;
        [field: SerializeField] public float AimHalfAngle { get; private set; } = 65f;
        [field: SerializeField] public int MaxTargets { get; private set; } = 5;
        [field: SerializeField] public float HopInterval { get; private set; } = 0.045f;
    }
}
