/*
 * Turns a projectile into a chain of instant hits instead of a travelling shot. On enable it hides
 * the sprite, stops movement, works out a hit budget and subscribes to two projectile events. Each
 * frame, once the hop timer has run out, Update searches for the next target from the current link
 * origin, queues one hit through HitboxUpdater and then waits. HandleHitCompleted ends that wait
 * and restarts the timers, so searches and hits strictly alternate. The projectile is disabled
 * when the budget is spent, when no target is found, or when a locked repeat target is lost.
 */
using System.Collections.Generic;
using DALROVO.CoreSystem;
using DALROVO.CoreSystem.StatsSystem;
using DALROVO.Projectiles;
using DALROVO.Utilities;
using UnityEngine;

namespace DALROVO.Projectiles
{
    /// <summary> 번개 체인 고유 업데이트 구현 </summary>
    public sealed class ChainLightning : ProjectileComponent<ChainLightningData>
    {
        /// <summary>
        /// Reused for every search; TryFind clears it after each use, so no hits carry over between
        /// hops.
        /// </summary>
        private readonly ChainLightningTargetQuery query = new();
        /// <summary>
        /// Single-slot buffer handed to HitboxUpdater.EnqueueHit with a count of 1; it holds the
        /// current hop's hit until the after-hit event resets it.
        /// </summary>
        private readonly RaycastHit2D[] pendingHit = new RaycastHit2D[1];
        /// <summary>
        /// Cores already linked during this activation, passed to every search and to
        /// ProjectileChainHistory.ReleaseRecent; cleared on both enable and disable.
        /// </summary>
        private readonly HashSet<global::DALROVO.CoreSystem.Core> visited = new();
        private readonly ProjectileChainStats stats = new();
        private readonly LightningArcAnchor sourceAnchor = new();
        /// <summary>
        /// Remaining hits for this activation; Update checks it before each hop and consumes one
        /// per link.
        /// </summary>
        private ProjectileChainBudget budget;
        /// <summary>
        /// Left at zero unless UseProjectileModifiers is set, in which case it comes from the stats
        /// RepeatLimit; ReleaseRecent receives it by ref.
        /// </summary>
        private int repeatBudget;
        /// <summary>
        /// Point the next search starts from; it moves to each target's DamagePosition after a hit
        /// is queued, and in RepeatSameTarget mode it is re-read from sourceAnchor before every
        /// hop.
        /// </summary>
        private Vector3 linkOrigin;
        /// <summary>
        /// Facing at enable time; it only narrows the search on the first link, because later links
        /// use a 180 degree half-angle.
        /// </summary>
        private Vector2 aim;
        private ChainLightningCadence cadence;
        /// <summary>
        /// Marks the queued hit as a repeat, so HandleHitCompleted waits the repeat interval
        /// instead of the normal hop interval.
        /// </summary>
        private bool pendingRepeat;
        /// <summary>
        /// True from the moment a hit is queued until HandleHitCompleted runs; while it is set,
        /// Update does nothing.
        /// </summary>
        private bool waitingForHit;
        private bool savedRendererEnabled;
        /// <summary>
        /// Spawn generation captured on enable; updates and hit events are ignored once the
        /// projectile's SpawnGeneration no longer matches it.
        /// </summary>
        private int generation;
        /// <summary>
        /// Number of hops made so far; zero selects the first-hop range and the aim cone.
        /// </summary>
        private int links;
        /// <summary>
        /// Only set in RepeatSameTarget mode, to the first target found; its Disable event raises
        /// lostLockedTarget.
        /// </summary>
        private global::DALROVO.CoreSystem.Core lockedTarget;
        private bool lostLockedTarget;
        private IGameplayClock clock;
        /// <summary>
        /// Last hit on the locked target, offered to TryUseLockedHit before a fresh search is made.
        /// </summary>
        private RaycastHit2D lockedHit;

        protected override void HandleEnable()
        {
            // Resets everything for a new activation. With modifiers, the budget is the stats
            // HitLimit, capped by the resolved penetration limit when PenetrationLimit is
            // positive; otherwise it is at least 1, so a HitLimit of 0 still allows one link.
            visited.Clear();
            links = 0; //연결 수
            var budgetAmount = data.ResolvedMaxTargets;
            repeatBudget = 0;
            if (data.UseProjectileModifiers)
            {
                stats.Register(projectileDataSo, data.MaxTargets);
                budgetAmount = data.PenetrationLimit > 0
                    ? ProjectileChainBudget.LimitByPenetration(stats.HitLimit, stats.ResolvePenetrationLimit(data.PenetrationLimit))
                    : Mathf.Max(1, stats.HitLimit);
                repeatBudget = stats.RepeatLimit;
            }
            budget.Reset(budgetAmount, false);
            waitingForHit = false;
            cadence.Reset();
            pendingRepeat = false;
            // Must be captured before the events are registered, because HandleHitCompleted
            // compares against it.
            generation = projectile.SpawnGeneration;
            linkOrigin = transform.position; //체인의 시작점.
            // ??= keeps the first clock found and does not replace it on later enables.
            clock ??= ProjectileClock;
            sourceAnchor.Set(LightningArcEndpoint.FromSource(core, linkOrigin));
            lockedTarget = null;
            lostLockedTarget = false;
            aim = transform.right;
            // The projectile itself never moves or shows; damage reaches targets only through the
            // hits queued in Update.
            SetVelocity(Vector2.zero);
            savedRendererEnabled = sr && sr.enabled;
            if (sr) sr.enabled = false;
            // ContinueChain answers true to every penetration query, so stopping the chain is left
            // to the checks in Update.
            SubjectFuncEvent<CanProjectilePenetration, Projectile, bool>.Register(projectile, ContinueChain);
            SubjectEvent<ProjectileOnAfterHitEvent, Projectile, ProjectileHitContext>.Register(projectile, HandleHitCompleted);
        }

        protected override void HandleDisable()
        {
            SubjectFuncEvent<CanProjectilePenetration, Projectile, bool>.Unregister(projectile, ContinueChain);
            SubjectEvent<ProjectileOnAfterHitEvent, Projectile, ProjectileHitContext>.Unregister(projectile, HandleHitCompleted);
            stats.Clear();
            budget.Reset(0, false);
            repeatBudget = 0;
            if (sr) sr.enabled = savedRendererEnabled;
            // Unsubscribes from the locked core so that a later disable of that core no longer
            // sets lostLockedTarget.
            if (lockedTarget) lockedTarget.Disable -= HandleLockedTargetDisabled;
            lockedTarget = null;
            sourceAnchor.Clear();
            lockedHit = default;
            lostLockedTarget = false;
            visited.Clear();
            query.Clear();
            pendingHit[0] = default;
            waitingForHit = false;
            cadence.Reset();
            pendingRepeat = false;
        }
        
        private bool ContinueChain() => true;

        private void HandleLockedTargetDisabled()
        {
            lostLockedTarget = true;
        }

        private void HandleHitCompleted(ProjectileHitContext context)
        {
            // Reacts only to the hit this component queued in the current generation; other
            // after-hit events pass through unchanged.
            if (!waitingForHit || projectile.SpawnGeneration != generation)
                return;

            waitingForHit = false;
            pendingHit[0] = default;
            // The hop timer gets the repeat interval after a repeat hit and the hop interval
            // otherwise; the repeat timer always restarts at the repeat interval.
            cadence.AfterHit(pendingRepeat ? data.ResolvedRepeatHopInterval : data.ResolvedHopInterval, data.ResolvedRepeatHopInterval);
            pendingRepeat = false;
        }

        private void Update()
        {
            // Gates are checked in order: damage allowed, projectile active, no hit pending, same
            // generation.
            if (!canDamage || projectile.isDisable || waitingForHit || projectile.SpawnGeneration != generation)
                return;

            var deltaTime = clock.DeltaTime;
            // A zero or negative delta skips the frame without advancing either timer.
            if (deltaTime <= 0f)
                return;

            cadence.Tick(deltaTime);
            if (!cadence.CanHop)
                return;

            if (!budget.HasRemaining)
            {
                projectile.Disable();
                return;
            }

            // A same-target hop is every hop after the first in RepeatSameTarget mode; it ends the
            // chain when the locked core has been disabled or destroyed.
            var sameTargetHop = data.RepeatSameTarget && links > 0;
            if (sameTargetHop && (lostLockedTarget || !lockedTarget))
            {
                projectile.Disable();
                return;
            }
            if (data.RepeatSameTarget)
                linkOrigin = sourceAnchor.Resolve();

            // The first hop and every locked hop use the first range, and ordinary follow-up links
            // use the link range.
            var range = links == 0 || sameTargetHop ? data.ResolvedFirstRange : data.ResolvedLinkRange;
            var hit = lockedHit;
            var target = lockedTarget;
            var foundTarget = sameTargetHop
                && ChainLightningTargeting.TryUseLockedHit(
                    ref hit,
                    target,
                    core,
                    linkOrigin,
                    range,
                    projectile.WhatCanDamage,
                    CollisionSenses.SolidPlatformLayer);
            if (!foundTarget)
            {
                // Falls back to a full search. On the first link the aim half-angle limits
                // direction; afterwards 180 accepts any direction, and on a same-target hop the
                // search is restricted to lockedTarget.
                foundTarget = query.TryFind(core,
                    visited,
                    linkOrigin, aim,
                    range,
                    links == 0 ? data.ResolvedAimHalfAngle : 180f,
                    projectile.WhatCanDamage, CollisionSenses.SolidPlatformLayer,
                    sameTargetHop ? lockedTarget : null,
                    out hit, out target);
            }

            var usedRecentTarget = false;
            // Only ordinary chains past the first link with repeat budget left may fall back to
            // earlier targets.
            if (!foundTarget && !data.RepeatSameTarget && links > 0 && repeatBudget > 0)
            {
                // Returning here without disabling leaves CanHop true, so the search is retried on
                // every frame until the repeat timer has run out.
                if (!cadence.CanRepeat)
                    return;

                // If ReleaseRecent reports success, the search is run again in every direction; a
                // find is then treated as a repeat for timing.
                if (ProjectileChainHistory.ReleaseRecent(projectile.DamageList, visited, ref repeatBudget))
                {
                    foundTarget = query.TryFind(core,
                        visited, linkOrigin, aim,
                        range, 180f,
                        projectile.WhatCanDamage, CollisionSenses.SolidPlatformLayer, null,
                        out hit, out target);
                    usedRecentTarget = foundTarget;
                }
            }

            if (!foundTarget)
            {
                projectile.Disable();
                return;
            }
            if (data.RepeatSameTarget && links == 0)
            {
                lockedTarget = target;
                lockedTarget.Disable += HandleLockedTargetDisabled;
            }
            if (data.RepeatSameTarget)
                lockedHit = hit;
            // Clears the projectile's damage list before each repeated hit on the locked target.
            if (sameTargetHop)
                projectile.DamageList.Clear();
            var targetPos = target.DamagePosition;
            visited.Add(target);
            pendingHit[0] = hit;
            pendingRepeat = data.RepeatSameTarget || usedRecentTarget;
            links++;
            budget.ConsumeHit();
            waitingForHit = true;
            // The hit direction runs from the old origin to the target. For example, an origin at
            // (0,0) and a target at (3,4) give a direction of (0.6,0.8), and the next link starts
            // from (3,4).
            HitboxUpdater.EnqueueHit(projectile, pendingHit, 1, ((Vector2)(targetPos - linkOrigin)).normalized);
            linkOrigin = targetPos;
        }
    }

    /// <summary>
    /// Two countdown timers clamped at zero. Reset zeroes both, so the first hop may happen on the
    /// first ticking frame.
    /// </summary>
    internal struct ChainLightningCadence
    {
        private float hopRemaining;
        private float repeatRemaining;

        public bool CanHop => hopRemaining <= 0f;
        public bool CanRepeat => repeatRemaining <= 0f;

        public void Reset()
        {
            hopRemaining = repeatRemaining = 0f;
        }

        public void AfterHit(float hopInterval, float repeatInterval)
        {
            hopRemaining = hopInterval;
            repeatRemaining = repeatInterval;
        }

        public void Tick(float deltaTime)
        {
            if (deltaTime <= 0f) return;
            // For example, 0.05 remaining with a delta of 0.1 clamps to 0 rather than going
            // negative.
            hopRemaining = Mathf.Max(0f, hopRemaining - deltaTime);
            repeatRemaining = Mathf.Max(0f, repeatRemaining - deltaTime);
        }
    }

    /// <summary>
    /// Wraps a ProjectileChainQuery with capacity 128 and returns one selected hit and core per
    /// call.
    /// </summary>
    internal sealed class ChainLightningTargetQuery
    {
        private readonly ProjectileChainQuery query = new(128);

        public bool TryFind(global::DALROVO.CoreSystem.Core owner,
            HashSet<global::DALROVO.CoreSystem.Core> visited, Vector2 origin, Vector2 aim, float range,
            float halfAngle, LayerMask targets, LayerMask blockers,
            global::DALROVO.CoreSystem.Core requiredTarget, out RaycastHit2D hit, out global::DALROVO.CoreSystem.Core target)
        {
            var hitCount = query.Cast(origin, range, targets, 0f);
            // Select returns an index into the cast hits, or a negative value when nothing
            // qualifies.
            var selected = ChainLightningTargeting.Select(query.Hits, hitCount, owner, visited, origin, aim, range, halfAngle, blockers, requiredTarget, query.Evaluated);
            hit = selected < 0 ? default : query.Hits[selected];
            target = selected < 0 ? null : hit.GetCore();
            Clear();
            // The core converts to bool, so a null target returns false.
            return target;
        }

        public void Clear() => query.Clear();
    }
}
