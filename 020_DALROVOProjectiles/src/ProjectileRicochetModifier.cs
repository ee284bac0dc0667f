/*
 * Makes a projectile bounce to new targets. After each damage event a coroutine waits CheckDelay,
 * spends one bounce from the budget and searches a radius around the projectile. Eligible
 * transforms are published through an AccessibleTargetModifier, the list that DetermineTarget
 * reads. The generation check and the stopped flag make late coroutines from an earlier activation
 * do nothing, and the projectile is disabled when bounces run out or no hits are found.
 */
using System.Collections.Generic;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using DALROVO.Weapons;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ProjectileRicochetModifier : ComponentModifier<ProjectileRicochetModifierData>
    {
        private readonly AccessibleTargetModifier       targetsModifier      = new();
        private readonly List<Transform>                targets              = new();
        private readonly ProjectileChainStats           stats                = new();
        private readonly ProjectileChainQuery          query                = new(16);
        private readonly HashSet<global::DALROVO.CoreSystem.Core> visited          = new();
        private ProjectileChainBudget budget;
        /// <summary>
        /// Taken from the stats RepeatLimit and passed by ref to ReleaseRecent when a search finds
        /// no fresh targets.
        /// </summary>
        private int singleTargetDamageAmount;
        private int generation;
        private bool stopped;

        protected override void HandleBeforeEnable()
        {
            targets.Clear();

            stats.Register(projectileDataSo, data.BounceTimes);
            // Sets the bounce budget from the stats HitLimit based on BounceTimes.
            budget.Reset(stats.HitLimit, true);

            singleTargetDamageAmount = stats.RepeatLimit;
            generation = projectile.SpawnGeneration;
            stopped = false;
            SubjectEvent<ProjectileOnDamageEvent, Projectile>.Register(projectile, HandleDamage);

            // Lets the projectile get targets as soon as it is enabled, without spending a bounce.
            if (data.InitCheck)
                FindTargets();
        }

        protected override void HandleDisable()
        {
            // Set before the coroutines are stopped, so any pending damage callback is also
            // refused.
            stopped = true;
            StopAllCoroutines();
            stats.Clear();
            
            targets.Clear();
            visited.Clear();
            query.Clear();

            SubjectEvent<ProjectileOnDamageEvent, Projectile>.Unregister(projectile, HandleDamage);
        }

        private void HandleDamage()
        {
            if (stopped || projectile.SpawnGeneration != generation)
                return;

            StartCoroutine(HandleDamageCoroutine(generation));
        }

        private System.Collections.IEnumerator HandleDamageCoroutine(int expectedGeneration)
        {
            yield return WaitForProjectileSeconds(data.CheckDelay);

            // Checked again after the wait, because the projectile may have been disabled or
            // respawned meanwhile.
            if (stopped || !isActiveAndEnabled || projectile.isDisable || projectile.SpawnGeneration != expectedGeneration)
                yield break;

            CheckRicochet();
        }

        private void CheckRicochet()
        {
            // 반사 횟수가 남아 있지 않다면
            if (!budget.ConsumeHit())
            {
                projectile.Disable();
                return;
            }

            FindTargets();
        }

        private void FindTargets()
        {
            var hitCount = query.Cast(transform.position, data.Radius, projectile.WhatCanDamage, 0.1f);
            // With no hits at all the projectile is disabled, even when NotDisableWhenNoTarget is
            // set.
            if (hitCount == 0)
            {
                projectile.Disable();
                return;
            }

            // Hits that contain no eligible target end the projectile only when
            // NotDisableWhenNoTarget is off.
            if (!ProcessTargets(query.Hits, hitCount) && !data.NotDisableWhenNoTarget)
                projectile.Disable();
        }

        private bool ProcessTargets(List<RaycastHit2D> hits, int hitCount)
        {
            // Passes the damage list and visited set to ProjectileChainHistory.CollectCores before
            // filtering.
            ProjectileChainHistory.CollectCores(projectile.DamageList, visited);
            CollectTargets(hits, hitCount);
            // If every hit was filtered out, ReleaseRecent gets a chance to free earlier targets,
            // and collection is run a second time.
            if (targets.Count == 0)
            {
                ProjectileChainHistory.ReleaseRecent(projectile.DamageList, visited, ref singleTargetDamageAmount);
                CollectTargets(hits, hitCount);
            }

            if (targets.Count == 0)
                return false;

            targetsModifier.SetValue(targets);
            projectile.AddModifier(targetsModifier);
            
            return true;
        }

        private void CollectTargets(List<RaycastHit2D> hits, int hitCount)
        {
            targets.Clear();
            // Evaluated is cleared on each pass, so a core with several colliders adds only its
            // first transform.
            query.Evaluated.Clear();
            for (var i = 0; i < hitCount; i++)
            {
                var t = hits[i].transform;
                if (!t || !t.gameObject.activeInHierarchy || projectile.DamageList.Contains(t))
                    continue;

                var core = PhysicUtilities.GetCore(t);
                // Transforms without a core are kept; cores are dropped when not targetable,
                // already visited or already evaluated.
                if (core && (!core.IsCombatTargetable || visited.Contains(core) || !query.Evaluated.Add(core)))
                    continue;

                targets.Add(t);
            }
        }
        
    }
}
