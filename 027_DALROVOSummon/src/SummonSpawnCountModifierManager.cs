/*
 * Tracks extra summon counts per owner Core and group key, keeping one integer per source object.
 * Several effects can therefore stack, and each can be replaced or withdrawn on its own. Empty
 * inner dictionaries are pruned as sources are removed. An owner's entries are dropped when
 * Core.OnCoreDisable fires, and all state is cleared at subsystem registration.
 */
using System.Collections.Generic;
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO.Summon
{
    public static class SummonSpawnCountModifierManager
    {
        private static readonly Dictionary<Core, Dictionary<string, Dictionary<object, int>>> Modifiers = new();

        public static void SetModifier(Core owner, string groupKey, object source, int additionalCount)
        {
            if (owner == null || string.IsNullOrWhiteSpace(groupKey) || source == null)
            {
                return;
            }

            if (!Modifiers.TryGetValue(owner, out var groupModifiers))
            {
                groupModifiers = new Dictionary<string, Dictionary<object, int>>();
                Modifiers.Add(owner, groupModifiers);
            }

            if (!groupModifiers.TryGetValue(groupKey, out var sourceModifiers))
            {
                sourceModifiers = new Dictionary<object, int>();
                groupModifiers.Add(groupKey, sourceModifiers);
            }

            // Setting again from the same source overwrites its earlier value instead of adding.
            // Negative counts are stored and subtract from the sum.
            sourceModifiers[source] = additionalCount;
        }

        public static void RemoveModifier(Core owner, string groupKey, object source)
        {
            if (owner == null || string.IsNullOrWhiteSpace(groupKey) || source == null)
            {
                return;
            }

            if (!Modifiers.TryGetValue(owner, out var groupModifiers))
            {
                return;
            }

            if (!groupModifiers.TryGetValue(groupKey, out var sourceModifiers))
            {
                return;
            }

            sourceModifiers.Remove(source);
            // Removing emptied levels keeps lookups for an owner or group with no sources on the
            // early-return-zero path.
            if (sourceModifiers.Count == 0)
            {
                groupModifiers.Remove(groupKey);
            }

            if (groupModifiers.Count == 0)
            {
                Modifiers.Remove(owner);
            }
        }

        public static int GetAdditionalCount(Core owner, string groupKey)
        {
            if (owner == null || string.IsNullOrWhiteSpace(groupKey))
            {
                return 0;
            }

            if (!Modifiers.TryGetValue(owner, out var groupModifiers))
            {
                return 0;
            }

            if (!groupModifiers.TryGetValue(groupKey, out var sourceModifiers))
            {
                return 0;
            }

            // Summing in a long avoids int overflow. Two sources of int.MaxValue give 4294967294,
            // which is clamped to int.MaxValue. A negative total, such as +2 and -5, returns 0.
            long total = 0;
            foreach (var additionalCount in sourceModifiers.Values)
            {
                total += additionalCount;
            }

            if (total > int.MaxValue)
            {
                return int.MaxValue;
            }

            return Mathf.Max(0, (int)total);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeState()
        {
            Modifiers.Clear();
            // Unsubscribing first leaves exactly one handler even if this runs more than once.
            Core.OnCoreDisable -= Clear;
            Core.OnCoreDisable += Clear;
        }

        private static void Clear(Core owner)
        {
            if (owner == null)
            {
                return;
            }

            // Dropping a disabled Core also releases the dictionary's reference to it.
            Modifiers.Remove(owner);
        }
    }
}
