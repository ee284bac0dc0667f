/*
 * Drives a spinning blade that moves its own transform and homes on one target at a time, queuing
 * each contact through HitboxUpdater. While a hit is pending the blade holds still. HitCompleted
 * then marks the target visited and spends hit budget, and Advance searches for the next target.
 * If no new target is found and repeats remain, the blade swings back to the last target along a
 * cubic Bézier arc. Lifetime, budget, platforms, an unrecorded hit or a return that never cleared
 * its target all end in Finish.
 */
using System;
using System.Collections.Generic;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using UnityEngine;

namespace DALROVO.Projectiles
{
    public sealed class TwinBladeFlight : ProjectileComponent<TwinBladeFlightData>
    {
        private readonly ChainLightningTargetQuery query = new();
        /// <summary>
        /// Holds the cores already cut, which the query skips; a completed return arc removes its
        /// target so it can be struck again.
        /// </summary>
        private readonly HashSet<Core> visited = new();
        private readonly List<RaycastHit2D> sweep = new(16);
        /// <summary>
        /// A one-slot buffer reused for every EnqueueHit call and reset once the hit completes.
        /// </summary>
        private readonly RaycastHit2D[] pending = new RaycastHit2D[1];
        private readonly ProjectileChainStats stats = new();
        private ProjectileChainBudget budget;
        private IGameplayClock clock;
        private Core target;
        private RaycastHit2D targetHit;
        private Vector2 aim;
        private Vector2 arcStart, arcControl1, arcControl2, arcEnd;
        /// <summary>
        /// generation is the spawn snapshot used to ignore stale frames and events. cuts counts
        /// recorded hits, and its parity also picks the side of each return arc.
        /// </summary>
        private int generation, repeats, cuts;
        private float age, arcTime;
        /// <summary>
        /// waiting is set from queuing a hit until HitCompleted, and Advance idles meanwhile.
        /// leftTarget records whether the return arc has cleared the target's collider.
        /// </summary>
        private bool waiting, returning, leftTarget, finished;
        private OrbitingProjectile orbit;

        /// <summary>
        /// Resets all flight state so that pooled reuse starts clean. With modifiers enabled, the
        /// limits come from stats instead, and the hit limit is at least 1.
        /// </summary>
        protected override void HandleEnable()
        {
            visited.Clear(); sweep.Clear(); target = null;
            targetHit = default;
            waiting = returning = leftTarget = finished = false;
            age = arcTime = 0; cuts = 0;
            generation = projectile.SpawnGeneration;
            orbit = GetComponent<OrbitingProjectile>();
            aim = transform.right;
            clock ??= ProjectileClock;
            int hits = data.ResolvedMaxHits;
            // The repeat allowance is clamped to 0–16, e.g. 20 becomes 16.
            repeats = Mathf.Clamp(data.RepeatAllowance, 0, 16);
            if (data.UseProjectileModifiers)
            {
                stats.Register(projectileDataSo, hits);
                hits = Mathf.Max(1, stats.HitLimit);
                repeats = stats.RepeatLimit;
            }
            budget.Reset(hits, false);
            // Velocity stays zero because Advance moves the transform directly.
            SetVelocity(Vector2.zero);
            SubjectFuncEvent<CanProjectilePenetration, Projectile, bool>.Register(projectile, ContinueFlight);
            SubjectEvent<ProjectileOnAfterHitEvent, Projectile, ProjectileHitContext>
                .Register(projectile, HitCompleted);
        }

        protected override void HandleDisable()
        {
            SubjectFuncEvent<CanProjectilePenetration, Projectile, bool>.Unregister(projectile, ContinueFlight);
            SubjectEvent<ProjectileOnAfterHitEvent, Projectile, ProjectileHitContext>
                .Unregister(projectile, HitCompleted);
            HitboxUpdater.RemovePendingHits(projectile);
            stats.Clear(); query.Clear(); visited.Clear(); sweep.Clear();
            target = null; targetHit = pending[0] = default;
            // finished stays true until the next HandleEnable, so Advance idles in between.
            waiting = returning = false; finished = true;
        }

        private bool ContinueFlight() => true;

        /// <summary>
        /// Restarts from orbit with a full reset and an empty DamageList, aiming along direction,
        /// or right if its squared length is .001 or less.
        /// </summary>
        internal void LaunchFromOrbit(Vector2 direction)
        {
            HandleDisable();
            projectile.DamageList.Clear();
            HandleEnable();
            aim = direction.sqrMagnitude > .001f ? direction.normalized : Vector2.right;
        }

        private void HitCompleted(ProjectileHitContext context)
        {
            if (!waiting || projectile.SpawnGeneration != generation) return;
            waiting = false;
            pending[0] = default;
            // MoveSegment removed the target from DamageList before queuing, so its absence here
            // means the hit was not recorded, and the flight ends.
            if (!ProjectileChainHistory.ContainsCore(projectile.DamageList, target))
            {
                Finish();
                return;
            }
            // A recorded hit marks the target visited, counts a cut, spends one unit of budget and
            // ends any return arc.
            visited.Add(target);
            cuts++;
            budget.ConsumeHit();
            returning = false;
        }

        private void Update() => Advance(clock.DeltaTime);

        /// <summary>
        /// This returns early while orbiting, for zero, negative, NaN or infinite steps, and while
        /// a hit is pending.
        /// </summary>
        internal void Advance(float deltaTime)
        {
            if (orbit && orbit.IsOrbiting) return;
            if (deltaTime <= 0 || float.IsNaN(deltaTime) || float.IsInfinity(deltaTime) ||
                finished || waiting || !canDamage || projectile.isDisable ||
                projectile.SpawnGeneration != generation) return;
            age += deltaTime;
            // Lifetime and budget are checked first, so the last allowed hit ends the flight on
            // the next frame.
            if (age >= data.ResolvedLifetime || !budget.HasRemaining) { Finish(); return; }
            if (!returning && (target == null || visited.Contains(target)))
            {
                var previousTarget = target;
                var previousHit = targetHit;
                // With LockFirstTarget on, every cut after the first skips the search. The query
                // gets 80 before the first cut and 180 afterwards.
                if ((data.LockFirstTarget && cuts > 0) || !query.TryFind(core, visited,
                    transform.position, aim, data.ResolvedRange, cuts == 0 ? 80f : 180f,
                    projectile.WhatCanDamage, CollisionSenses.SolidPlatformLayer, null,
                    out targetHit, out target))
                {
                    // The previous target is restored because TryFind's outputs overwrite it. A
                    // return needs both a remaining repeat and a still-valid previous target.
                    target = previousTarget;
                    targetHit = previousHit;
                    if (repeats <= 0 || !ValidTarget()) { Finish(); return; }
                    repeats--;
                    BeginReturn();
                }
            }
            // A target that fails validation is dropped, so the next frame searches again.
            if (!ValidTarget()) { target = null; returning = false; return; }

            // Movement is split into steps of at most .01 s, up to 64 of them, e.g. a .033 s frame
            // gives 4 steps of .00825 s. The loop stops once a hit is queued or the flight ends.
            int segments = Mathf.Clamp(Mathf.CeilToInt(deltaTime / .01f), 1, 64);
            float segmentTime = deltaTime / segments;
            for (int i = 0; i < segments && !waiting && !finished; i++)
            {
                Vector2 from = transform.position;
                Vector2 to;
                bool mayHit = true;
                if (returning)
                {
                    arcTime += segmentTime;
                    float t = Mathf.Clamp01(arcTime / data.ResolvedReturnDuration);
                    to = ReturnPoint(arcStart, arcControl1, arcControl2, arcEnd, t);
                    var returnCollider = targetHit.collider;
                    // leftTarget becomes true once the blade is more than the hit radius plus .05
                    // away from the collider.
                    if (returnCollider &&
                        Vector2.Distance(returnCollider.ClosestPoint(from), from) >
                        data.ResolvedHitRadius + .05f)
                        leftTarget = true;
                    // Hits count only after the blade has left the target and passed the arc's
                    // midpoint.
                    mayHit = leftTarget && t >= .5f;
                    if (t >= 1)
                    {
                        // An arc that never cleared the collider ends the flight. Otherwise the
                        // target leaves visited, and the blade homes at it directly.
                        if (!leftTarget) { Finish(); return; }
                        returning = false;
                        visited.Remove(target);
                    }
                }
                else
                {
                    to = Vector2.MoveTowards(from, target.DamagePosition,
                        data.ResolvedSpeed * segmentTime);
                }
                MoveSegment(from, to, mayHit);
                // The sprite spins at 1440 degrees per second in the negative Z direction.
                if (sr) sr.transform.Rotate(0, 0, -1440 * segmentTime);
            }
        }

        private bool ValidTarget() => ChainLightningTargeting.TryUseLockedHit(
            ref targetHit, target, core, transform.position, data.ResolvedRange,
            projectile.WhatCanDamage, CollisionSenses.SolidPlatformLayer);

        /// <summary>
        /// reach is at least the collider's half-diagonal plus .6, and the arc's side flips with
        /// each cut. E.g. with start (0,0), target (2,0), aim (1,0), reach 1.15 and cuts 1, the
        /// control points are (2.3,0) and (3.15,1.725).
        /// </summary>
        private void BeginReturn()
        {
            returning = true;
            leftTarget = false;
            arcTime = 0;
            arcStart = transform.position;
            arcEnd = target.DamagePosition;
            float reach = Mathf.Max(data.ResolvedReturnReach,
                targetHit.collider.bounds.extents.magnitude + .6f);
            var side = new Vector2(-aim.y, aim.x) * (cuts % 2 == 0 ? -1 : 1);
            arcControl1 = arcStart + aim * reach * 2;
            arcControl2 = arcEnd + aim * reach + side * reach * 1.5f;
        }

        /// <summary>
        /// Evaluates a cubic Bézier curve: t 0 gives start and t 1 gives end, and at t .5 the
        /// weights are .125, .375, .375 and .125.
        /// </summary>
        internal static Vector2 ReturnPoint(Vector2 start, Vector2 first, Vector2 second,
            Vector2 end, float t)
        {
            float u = 1 - t;
            return u * u * u * start + 3 * u * u * t * first + 3 * u * t * t * second + t * t * t * end;
        }

        /// <summary>
        /// Circle-casts one step and keeps the nearest solid platform, or the current target when
        /// mayHit is set; any other collider is passed through.
        /// </summary>
        private void MoveSegment(Vector2 from, Vector2 to, bool mayHit)
        {
            var delta = to - from;
            float distance = delta.magnitude;
            // A zero-length step falls back to aim, so the cast still has a direction.
            var direction = distance > .00001f ? delta / distance : aim;
            var filter = new ContactFilter2D { useTriggers = Physics2D.queriesHitTriggers };
            filter.SetLayerMask(projectile.WhatCanDamage | CollisionSenses.SolidPlatformLayer);
            sweep.Clear();
            Physics2D.CircleCast(from, data.ResolvedHitRadius, direction, filter, sweep, distance);
            float best = float.PositiveInfinity;
            RaycastHit2D hit = default;
            bool platform = false;
            foreach (var detect in sweep)
            {
                if (!detect.collider) continue;
                bool solid = (CollisionSenses.SolidPlatformLayer.value &
                    (1 << detect.collider.gameObject.layer)) != 0;
                if (!solid && (!mayHit || detect.GetCore() != target)) continue;
                // At equal distance a solid replaces the target, but the target never replaces a
                // solid.
                if (detect.distance > best || (detect.distance == best && !solid)) continue;
                best = detect.distance;
                hit = detect;
                platform = solid;
            }
            if (!hit.collider) { transform.position = to; return; }

            // The blade stops at the contact distance, and a platform contact ends the flight.
            transform.position = from + direction * Mathf.Min(distance, best);
            if (platform) { Finish(); return; }
            // Clearing earlier entries for the target makes HitCompleted's ContainsCore check
            // reflect only this hit.
            for (int i = projectile.DamageList.Count - 1; i >= 0; i--)
                if (projectile.DamageList[i] && projectile.DamageList[i].GetCore() == target)
                    projectile.DamageList.RemoveAt(i);
            aim = direction;
            pending[0] = hit;
            waiting = true;
            HitboxUpdater.EnqueueHit(projectile, pending, 1, direction);
        }

        /// <summary>
        /// Marks the flight finished so that Advance idles, zeroes velocity and disables the
        /// projectile.
        /// </summary>
        private void Finish()
        {
            finished = true;
            SetVelocity(Vector2.zero);
            projectile.Disable();
        }
    }

    /// <summary>
    /// Holds the designer settings; each Resolved property clamps its raw value, e.g. a Speed of
    /// 100 becomes 80 and a Range of .5 becomes 1.
    /// </summary>
    [Serializable]
    public sealed class TwinBladeFlightData : ProjectileComponentData<TwinBladeFlight>
    {
        [field: SerializeField] public float Speed { get; private set; } = 22;
        [field: SerializeField] public float Range { get; private set; } = 10;
        [field: SerializeField] public int MaxHits { get; private set; } = 6;
        [field: SerializeField, Tooltip("独立示例重复额度；启用词条后改用额外单体命中词条。")]
        public int RepeatAllowance { get; private set; } = 3;
        [field: SerializeField] public float HitRadius { get; private set; } = .09f;
        [field: SerializeField] public float ReturnDuration { get; private set; } = .32f;
        [field: SerializeField] public float ReturnReach { get; private set; } = 1.15f;
        [field: SerializeField] public float Lifetime { get; private set; } = 4;
        [field: SerializeField, Tooltip("命中第一个目标后只回切该目标；关闭时优先弹向新目标。")]
        public bool LockFirstTarget { get; private set; }
        [field: SerializeField] public bool UseProjectileModifiers { get; private set; }
        public override int GetOrder() => 1;

        internal float ResolvedSpeed => Mathf.Clamp(Speed, 1, 80);
        internal float ResolvedRange => Mathf.Clamp(Range, 1, 30);
        internal int ResolvedMaxHits => Mathf.Clamp(MaxHits, 1, 32);
        internal float ResolvedHitRadius => Mathf.Clamp(HitRadius, .01f, .5f);
        internal float ResolvedReturnDuration => Mathf.Clamp(ReturnDuration, .15f, 1);
        internal float ResolvedReturnReach => Mathf.Clamp(ReturnReach, .5f, 3);
        internal float ResolvedLifetime => Mathf.Clamp(Lifetime, .2f, 10);
    }
}
