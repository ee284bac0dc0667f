/*
 * Holds the bookkeeping for chained projectile hits: a stats wrapper that turns penetration and
 * repeat modifiers into integer limits, a countdown of remaining hits, a reusable circle-cast
 * buffer for finding the next target, and helpers that read and trim a projectile's hit history by
 * Core. Limits from ProjectileChainStats feed ProjectileChainBudget.Reset and are spent with
 * ConsumeHit, while ReleaseRecent spends a separate repeat count to make recent Cores eligible
 * again.
 */
using System.Collections.Generic;
using DALROVO.CoreSystem;
using DALROVO.CoreSystem.StatsSystem;
using DALROVO.ModifierSystem;
using DALROVO.Utilities;
using UnityEngine;

namespace DALROVO.Projectiles
{
    /// <summary>
    /// Evaluates separate hit and repeat stats through a temporary temporal stat.
    /// `Hits` is a true alias for `Penetration`; repeat capacity belongs solely to `Repeat`.
    /// </summary>
    internal sealed class ProjectileChainStats
    {
        private readonly Stat hits = new Stat();
        private readonly Stat repeats = new Stat();
        private Stat penetration;
        private ProjectileDataSO registeredData;

        public int HitLimit { get; private set; }
        public int RepeatLimit { get; private set; }

        /// <summary>
        /// Clears any earlier registration first, then registers hits with baseHits and repeats
        /// with a base of zero; both limits are snapshots taken now and change only on the next
        /// Register or Clear.
        /// </summary>
        public void Register(ProjectileDataSO data, int baseHits)
        {
            Clear();
            registeredData = data;
            StatModifierManagerBase<ProjectileDataSO, ProjectileStatType>.RegisterStat(data,
                ProjectileStatType.PenetrationAmount, hits, baseHits);
            StatModifierManagerBase<ProjectileDataSO, ProjectileStatType>.RegisterStat(data,
                ProjectileStatType.ExtraSingleTargetDamageTimes, repeats, 0f);
            HitLimit = hits.MaxValueInt;
            RepeatLimit = Mathf.Max(0, repeats.MaxValueInt);
        }

        /// <summary>
        /// Builds a throwaway stat from the given base plus the modifiers currently on hits, so a
        /// penetration limit can be evaluated for another base without touching the registered hits
        /// stat.
        /// </summary>
        public int ResolvePenetrationLimit(int baseHits)
        {
            penetration ??= new Stat();
            penetration.StatModifiers.Clear();
            penetration.Init(baseHits, false, false, true);
            foreach (StatModifier modifier in hits.StatModifiers)
                penetration.AddModifier(modifier, modifier.Source);
            return penetration.MaxValueInt;
        }

        public void Clear()
        {
            if (registeredData != null)
            {
                StatModifierManagerBase<ProjectileDataSO, ProjectileStatType>.UnregisterStat(registeredData,
                    ProjectileStatType.PenetrationAmount, hits);
                StatModifierManagerBase<ProjectileDataSO, ProjectileStatType>.UnregisterStat(registeredData,
                    ProjectileStatType.ExtraSingleTargetDamageTimes, repeats);
            }
            registeredData = null;
            penetration?.StatModifiers.Clear();
            HitLimit = 0;
            RepeatLimit = 0;
        }
    }

    /// <summary>
    /// Countdown of hits still allowed. Example: Reset(2) leaves 2; the first ConsumeHit returns
    /// true with 1 left, the second returns false with 0 left.
    /// </summary>
    internal struct ProjectileChainBudget
    {
        private int remaining;
        private bool unlimited;

        public bool HasRemaining => unlimited || remaining > 0;

        public void Reset(int hits, bool nonPositiveIsUnlimited = false)
        {
            // Unlimited only when the caller opts in and the count is zero or negative; otherwise
            // a non-positive count means no budget.
            unlimited = nonPositiveIsUnlimited && hits <= 0;
            remaining = Mathf.Max(0, hits);
        }

        public bool ConsumeHit()
        {
            if (!unlimited && remaining > 0) remaining--;
            return HasRemaining;
        }

        /// <summary>
        /// Penetration counts as at least one hit; a positive ricochet count is capped by it, a
        /// non-positive one falls back to it. Example: (5, 3) gives 3, (0, 3) gives 3, (2, 0) gives
        /// 1.
        /// </summary>
        public static int LimitByPenetration(int ricochetHits, int penetrationHits)
        {
            int penetration = Mathf.Max(1, penetrationHits);
            return ricochetHits > 0 ? Mathf.Min(ricochetHits, penetration) : penetration;
        }
    }

    /// <summary>
    /// Reusable query state for medium-bounded ricochet.
    /// </summary>
    internal sealed class ProjectileChainQuery
    {
        internal readonly List<RaycastHit2D> Hits;
        internal readonly HashSet<Core> Evaluated = new();

        public ProjectileChainQuery(int initialCapacity = 128)
        {
            Hits = new List<RaycastHit2D>(initialCapacity);
        }

        /// <summary>
        /// Clears Evaluated for the new query and casts to the right; with the default distance of
        /// 0 it finds colliders overlapping the circle at origin. Triggers count only when the
        /// global queriesHitTriggers setting allows them.
        /// </summary>
        public int Cast(Vector2 origin, float radius, LayerMask targets, float distance = 0f)
        {
            ContactFilter2D filter = new ContactFilter2D { useTriggers = Physics2D.queriesHitTriggers };
            filter.SetLayerMask(targets);
            Evaluated.Clear();
            return Physics2D.CircleCast(origin, radius, Vector2.right, filter, Hits, distance);
        }

        public void Clear()
        {
            Hits.Clear();
            Evaluated.Clear();
        }
    }

    /// <summary>
    /// Applies repeat as an independent temporal budget. A released Core no longer matches
    /// the hit-history filter while hit budget still applies through damage history.
    /// </summary>
    internal static class ProjectileChainHistory
    {
        /// <summary>
        /// Matches by Core, not Transform, so a target hit through a different child collider still
        /// counts; destroyed entries are skipped.
        /// </summary>
        public static bool ContainsCore(List<Transform> history, Core targetCore)
        {
            if (!targetCore) return false;
            for (int i = 0; i < history.Count; i++)
                if (history[i] && PhysicUtilities.GetCore(history[i]) == targetCore) return true;
            return false;
        }

        public static void CollectCores(List<Transform> history, HashSet<Core> visited)
        {
            visited.Clear();
            for (int i = 0; i < history.Count; i++)
                if (history[i])
                {
                    Core core = PhysicUtilities.GetCore(history[i]);
                    if (core) visited.Add(core);
                }
        }

        /// <summary>
        /// Pops from the newest end, spending one repeat unit per pop even when the transform is
        /// destroyed or has no Core; a popped Core also leaves visited along with every older entry
        /// of it. Example: [A1, B, A2] with budget 1 pops A2, strips A1, leaves [B] and budget 0,
        /// and returns true.
        /// </summary>
        public static bool ReleaseRecent(List<Transform> history, HashSet<Core> visited, ref int repeatBudget)
        {
            bool released = false;
            while (repeatBudget > 0 && history.Count > 0)
            {
                Transform transform = history[^1];
                Core core = transform ? PhysicUtilities.GetCore(transform) : null;
                history.RemoveAt(history.Count - 1);
                if (core)
                {
                    visited.Remove(core);
                    for (int i = history.Count - 1; i >= 0; i--)
                    {
                        Transform previous = history[i];
                        if (previous && PhysicUtilities.GetCore(previous) == core) history.RemoveAt(i);
                    }
                }
                repeatBudget--;
                released = true;
            }
            return released;
        }
    }
}
