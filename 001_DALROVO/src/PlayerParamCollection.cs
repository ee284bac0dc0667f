/*
 * Keeps runtime modifiers for player parameters, each tagged with a source object and a rising
 * sequence number, and works out final values on demand. Adding and removing report the affected
 * parameter type through ParamChanged. Inside a change batch these reports gather in a set and are
 * sent once when the outermost batch is disposed. GetFloat applies the modifiers of one type in
 * Order, then insertion order, and clamps the result; GetInt rounds that result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DALROVO
{
    public class PlayerParamCollection
    {
        public event Action<PlayerParamType> ParamChanged;

        private readonly List<RuntimeModifierRecord> modifiers = new List<RuntimeModifierRecord>();
        /// <summary>
        /// The floor for every modified float. For BackDashVelocity it floors the magnitude
        /// instead.
        /// </summary>
        private const float MinimumFloatValue = 0.05f;
        private int changeBatchDepth;
        private readonly HashSet<PlayerParamType> batchedChangedTypes = new HashSet<PlayerParamType>();
        /// <summary>
        /// Gives GetFloat's ThenBy a stable tie-break, so modifiers with equal Order apply in the
        /// order they were added.
        /// </summary>
        private long nextSequence;

        public void Add(PlayerParamModifier modifier, object source)
        {
            // Null arguments are ignored. Duplicates are kept, so adding the same modifier twice
            // from one source counts twice.
            if (modifier == null || source == null) return;
            modifiers.Add(new RuntimeModifierRecord(modifier, source, nextSequence++));
            NotifyChanged(modifier.Type);
        }

        public void AddModifiers(object source, IReadOnlyList<PlayerParamModifier> entries)
        {
            if (source == null) return;
            // Replaces everything this source has added. Removal and adds share one batch, so
            // listeners get one event per type after dispose instead of remove-then-add pairs. The
            // early return still disposes the batch, and null or empty entries just clear the
            // source.
            using (BeginChangeBatch())
            {
                RemoveAllFromSource(source);
                if (entries == null || entries.Count == 0) return;
                for (int i = 0; i < entries.Count; i++) Add(entries[i], source);
            }
        }

        public bool Remove(PlayerParamModifier modifier, object source)
        {
            if (modifier == null || source == null) return false;

            for (int i = 0; i < modifiers.Count; i++)
            {
                // Sources match by reference, but modifiers match by field values, so a different
                // instance with equal fields counts. Only the first match is removed.
                if (MatchesSource(modifiers[i].Source, source) && MatchesModifier(modifiers[i].Modifier, modifier))
                {
                    modifiers.RemoveAt(i);
                    NotifyChanged(modifier.Type);
                    return true;
                }
            }

            return false;
        }

        public void RemoveModifiers(object source) => RemoveAllFromSource(source);

        public bool RemoveAllFromSource(object source)
        {
            if (source == null) return false;
            bool removed = false;
            var removedTypes = new HashSet<PlayerParamType>();
            // Walks backwards so RemoveAt does not shift unvisited entries. The types are
            // collected so that each is reported once after the loop.
            for (int i = modifiers.Count - 1; i >= 0; i--)
            {
                if (!MatchesSource(modifiers[i].Source, source)) continue;
                removedTypes.Add(modifiers[i].Modifier.Type);
                modifiers.RemoveAt(i);
                removed = true;
            }
            NotifyChanged(removedTypes);
            return removed;
        }

        /// <summary>
        /// Meant for a using block. If the result is never disposed, the depth stays above zero and
        /// no further ParamChanged events fire.
        /// </summary>
        public IDisposable BeginChangeBatch()
        {
            changeBatchDepth++;
            return new ChangeBatch(this);
        }

        public float GetFloat(PlayerParamType type, float baseValue)
        {
            // Example with base 10 and modifiers PercentAdd 0.2, PercentAdd 0.3, Flat 5,
            // PercentMult 0.1 in that order: the two adds sum to 0.5 and are flushed at the Flat
            // step (10 × 1.5 = 15), then 15 + 5 = 20, then 20 × 1.1 = 22. The clamp keeps 22.
            var ordered = modifiers.Where(entry => entry.Modifier.Type == type)
                .OrderBy(entry => entry.Modifier.Order)
                .ThenBy(entry => entry.Sequence);

            float finalValue = baseValue;
            float sumPercentAdd = 0f;
            bool anyModifier = false;
            foreach (var entry in ordered)
            {
                anyModifier = true;
                var modifier = entry.Modifier;
                switch (modifier.Mode)
                {
                    case PlayerParamModifierMode.PercentAdd:
                        // Additive sources accumulate instead of affecting each other.
                        sumPercentAdd += modifier.Value;
                        break;
                    case PlayerParamModifierMode.Flat:
                        FlushPercentAdd(ref finalValue, ref sumPercentAdd);
                        finalValue += modifier.Value;
                        break;
                    case PlayerParamModifierMode.PercentMult:
                        FlushPercentAdd(ref finalValue, ref sumPercentAdd);
                        finalValue *= 1f + modifier.Value;
                        break;
                    // LegacyMultiply, and any mode not listed, multiply by the raw Value, so 0.5
                    // halves the value, whereas PercentMult uses 1 + Value.
                    case PlayerParamModifierMode.LegacyMultiply:
                    default:
                        FlushPercentAdd(ref finalValue, ref sumPercentAdd);
                        finalValue *= modifier.Value;
                        break;
                }
            }
            FlushPercentAdd(ref finalValue, ref sumPercentAdd);
            // With no modifier of this type the base comes back unclamped, even if it is below
            // 0.05 or negative.
            if (!anyModifier) return baseValue;
            return ClampModifiedFloat(type, baseValue, finalValue);
        }

        /// <summary>
        /// Example: a modified value of 2.5 becomes 2, because Mathf.RoundToInt rounds halves to
        /// even, and is then raised to minimumValue if lower. Without a modifier the base is
        /// returned as is.
        /// </summary>
        public int GetInt(PlayerParamType type, int baseValue, int minimumValue = 1)
        {
            float value = GetFloat(type, baseValue);
            if (!HasModifier(type)) return baseValue;
            return Mathf.Max(minimumValue, Mathf.RoundToInt(value));
        }

        private bool HasModifier(PlayerParamType type)
        {
            return modifiers.Any(entry => entry.Modifier.Type == type);
        }

        private static void FlushPercentAdd(ref float finalValue, ref float sumPercentAdd)
        {
            // A sum near zero, for example +0.2 and −0.2 from two sources, is skipped as no
            // change.
            if (Mathf.Approximately(sumPercentAdd, 0f)) return;
            finalValue *= 1f + sumPercentAdd;
            sumPercentAdd = 0f;
        }

        private static float ClampModifiedFloat(PlayerParamType type, float baseValue, float finalValue)
        {
            if (type == PlayerParamType.BackDashVelocity)
            {
                // The sign comes from the base, not the result. For base −8 and a result of 3 this
                // returns −3.
                return ClampSignedMagnitude(baseValue, finalValue);
            }
            return Mathf.Max(finalValue, MinimumFloatValue);
        }

        private static float ClampSignedMagnitude(float baseValue, float finalValue)
        {
            float sign = baseValue < 0f ? -1f : 1f;
            return sign * Mathf.Max(Mathf.Abs(finalValue), MinimumFloatValue);
        }

        private static bool MatchesModifier(PlayerParamModifier left, PlayerParamModifier right)
        {
            return left.Type == right.Type
                && left.Mode == right.Mode
                && left.Order == right.Order
                && Mathf.Approximately(left.Value, right.Value);
        }

        private static bool MatchesSource(object left, object right) => ReferenceEquals(left, right);

        private void NotifyChanged(PlayerParamType type)
        {
            // While a batch is open the type is queued; the set keeps each type once.
            if (changeBatchDepth > 0)
            {
                batchedChangedTypes.Add(type);
                return;
            }
            ParamChanged?.Invoke(type);
        }

        private void NotifyChanged(HashSet<PlayerParamType> changedTypes)
        {
            if (changedTypes == null || changedTypes.Count == 0) return;
            foreach (var type in changedTypes) NotifyChanged(type);
        }

        private void EndChangeBatch()
        {
            // Ignores extra ends when no batch is open, so depth never goes negative.
            if (changeBatchDepth <= 0) return;
            changeBatchDepth--;
            if (changeBatchDepth > 0 || batchedChangedTypes.Count == 0) return;

            // Copies and clears the set before invoking, so handlers that start a batch or change
            // modifiers do not alter the set being read.
            var pending = batchedChangedTypes.ToArray();
            batchedChangedTypes.Clear();
            foreach (var type in pending) ParamChanged?.Invoke(type);
        }

        private sealed class ChangeBatch : IDisposable
        {
            private PlayerParamCollection owner;

            public ChangeBatch(PlayerParamCollection owner) => this.owner = owner;

            public void Dispose()
            {
                // Clearing owner makes a second Dispose a no-op, so a batch cannot lower the depth
                // twice.
                owner?.EndChangeBatch();
                owner = null;
            }
        }

        /// <summary>
        /// Immutable record of a modifier, its source and its sequence; Remove drops and rebuilds
        /// entries rather than editing them.
        /// </summary>
        private readonly struct RuntimeModifierRecord
        {
            public RuntimeModifierRecord(PlayerParamModifier modifier, object source, long sequence)
            {
                Modifier = modifier;
                Source = source;
                Sequence = sequence;
            }

            public PlayerParamModifier Modifier { get; }
            public object Source { get; }
            public long Sequence { get; }
        }
    }
}
