/*
 * Computes a value from a base number and a list of modifiers kept sorted by Order. The result is
 * cached and recomputed only after Init or a modifier add or removal marks it dirty, so repeated
 * reads of MaxValue are cheap. A modifier that carries a formula has it evaluated once, when
 * added, and keeps that number. Removal matches by source and by either the same object or an
 * equal value, type and order.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using DALROVO.ModifierSystem;
using TelnoLio.Formula;

namespace DALROVO.CoreSystem.StatsSystem
{
    public class Stat
    {
        protected float baseValue;
        protected bool rounded;
        protected bool allowNegative;
        public List<StatModifier> StatModifiers { get; private set; } = new List<StatModifier>();

        /// <summary>
        /// Result of the last computation; valid only while isDirty is false.
        /// </summary>
        protected float lastCalculatedValue = float.MinValue;
        protected bool isDirty = true;
        public float MaxValue => CalculateFinalValue();
        /// <summary>
        /// Casts, so fractions are cut off: 9.9 gives 9.
        /// </summary>
        public int MaxValueInt => MaxValue > int.MaxValue ? int.MaxValue : (int)MaxValue;

        public virtual void Init(float value, bool round = false, bool initZero = false, bool negative = true)
        {
            baseValue = value;
            rounded = round;
            allowNegative = negative;
            Invalidate();
        }

        /// <summary>
        /// Changes the modifier that is passed in: its value is replaced by the formula result and
        /// its source by the one given. List.Sort is not stable, so modifiers with the same Order
        /// have no guaranteed relative order.
        /// </summary>
        public virtual void AddModifier(StatModifier mod, object source)
        {
            if (mod.Formula != null)
            {
                mod.SetValue(EvaluateModifierFormula(mod.Formula));
            }
            mod.SetSource(source);
            StatModifiers.Add(mod);
            StatModifiers.Sort(CompareModifierOrder);
            Invalidate();
        }

        /// <summary>
        /// Sorts and invalidates once for the whole batch instead of once per modifier.
        /// </summary>
        public virtual void AddModifiersBatch(IReadOnlyList<StatModifier> modifiers, object source)
        {
            if (modifiers == null || modifiers.Count == 0) return;

            for (int i = 0; i < modifiers.Count; i++)
            {
                StatModifier mod = modifiers[i];
                if (mod.Formula != null)
                {
                    mod.SetValue(EvaluateModifierFormula(mod.Formula));
                }
                mod.SetSource(source);
                StatModifiers.Add(mod);
            }
            StatModifiers.Sort(CompareModifierOrder);
            Invalidate();
        }

        protected int CompareModifierOrder(StatModifier a, StatModifier b) => a.Order.CompareTo(b.Order);

        private static float EvaluateModifierFormula(FormulaAsset formula)
        {
            // Uses the global game value context and passes 0 as the fallback value.
            return PobFormulaEvaluation.EvaluateOrDefault(formula, GameValueContext.Instance, 0f, out FormulaEvaluationReport _);
        }

        /// <summary>
        /// Takes the first entry in list order that matches, which may be an equal-valued modifier
        /// from the same source rather than the exact object passed.
        /// </summary>
        public virtual bool RemoveModifier(StatModifier mod, object source)
        {
            var target = StatModifiers.FirstOrDefault(m => MatchesModifierForRemoval(m, mod, source));
            if (target == null) return false;
            StatModifiers.Remove(target);
            Invalidate();
            return true;
        }

        /// <summary>
        /// Each input removes at most one entry, so listing the same modifier twice removes two
        /// matching entries.
        /// </summary>
        public virtual int RemoveModifiersBatch(IReadOnlyList<StatModifier> modifiers, object source)
        {
            if (modifiers == null || modifiers.Count == 0) return 0;

            int removedCount = 0;
            foreach (var mod in modifiers)
            {
                var target = StatModifiers.FirstOrDefault(m => MatchesModifierForRemoval(m, mod, source));
                if (target == null) continue;
                StatModifiers.Remove(target);
                removedCount++;
            }

            if (removedCount > 0)
            {
                Invalidate();
            }

            return removedCount;
        }

        protected void Invalidate() => isDirty = true;

        /// <summary>
        /// Sources compare by reference; a null source matches only modifiers whose source is also
        /// null.
        /// </summary>
        private static bool MatchesModifierForRemoval(StatModifier candidate, StatModifier target, object source)
        {
            if (candidate == null || target == null || candidate.Source != source) return false;
            if (object.ReferenceEquals(candidate, target)) return true;

            return Mathf.Approximately(candidate.Value, target.Value)
                && candidate.ModType == target.ModType
                && candidate.Order == target.Order;
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not shift entries that have not been visited yet.
        /// </summary>
        public virtual bool RemoveAllModifiersFromSource(object source)
        {
            bool removed = false;
            for (int i = StatModifiers.Count - 1; i >= 0; i--)
            {
                if (StatModifiers[i].Source == source)
                {
                    removed = true;
                    StatModifiers.RemoveAt(i);
                }
            }
            if (removed) Invalidate();
            return removed;
        }

        public virtual bool RemoveAllModifiersFromSources(HashSet<object> sources)
        {
            if (sources == null || sources.Count == 0) return false;

            bool removed = false;
            for (int i = StatModifiers.Count - 1; i >= 0; i--)
            {
                if (sources.Contains(StatModifiers[i].Source))
                {
                    removed = true;
                    StatModifiers.RemoveAt(i);
                }
            }
            if (removed) Invalidate();
            return removed;
        }

        protected float CalculateFinalValue()
        {
            // With no modifiers the base value is returned as set, without the rounding and
            // clamping applied below.
            if (StatModifiers.Count <= 0) return baseValue;
            if (!isDirty) return lastCalculatedValue;

            float final = baseValue;
            float percentAdd = 0f;

            // Example: base 100 with Flat +20, then two adjacent PercentAdd of 0.1 and 0.2, then
            // PercentMult 0.5, gives 120, then 120 × 1.3 = 156, then 156 × 1.5 = 234. PercentAdd
            // entries are summed only while adjacent; a run split by another type is applied as
            // separate groups.
            for (int i = 0; i < StatModifiers.Count; i++)
            {
                StatModifier mod = StatModifiers[i];
                switch (mod.ModType)
                {
                    case StatModType.Flat:
                        final += mod.Value;
                        break;
                    case StatModType.PercentAdd:
                        percentAdd += mod.Value;
                        // 检查下一个是否还是 PercentAdd
                        if (i + 1 >= StatModifiers.Count ||
                            StatModifiers[i + 1].ModType != StatModType.PercentAdd)
                        {
                            final *= 1f + percentAdd; // ✅ 一次性结算
                            percentAdd = 0f;
                        }
                        break;
                    case StatModType.PercentMult:
                        final *= 1f + mod.Value;
                        break;
                }
            }

            // Rounding goes up, so 10.2 becomes 11. Negative results become 0 unless allowed, and
            // anything above int.MaxValue is capped.
            lastCalculatedValue = rounded ? Mathf.Ceil(final) : final;
            if (!allowNegative && lastCalculatedValue < 0f) lastCalculatedValue = 0f;
            if (lastCalculatedValue > int.MaxValue) lastCalculatedValue = int.MaxValue;

            isDirty = false;
            return lastCalculatedValue;
        }
    }
}
