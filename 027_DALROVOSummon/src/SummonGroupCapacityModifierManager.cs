/*
 * Keeps per-owner bonuses to summon group limits, keyed by owner core, group key and source
 * object, and applies them to a base maximum. Static state is reset when Unity's subsystems
 * register. An owner's entries are dropped when its core raises OnCoreDisable.
 */
using System.Collections.Generic;
using UnityEngine;
using DALROVO.CoreSystem;

namespace DALROVO.Summon
{
    public static class SummonGroupCapacityModifierManager
    {
        private static readonly Dictionary<Core, Dictionary<string, Dictionary<object, int>>> Modifiers =
            new Dictionary<Core, Dictionary<string, Dictionary<object, int>>>();

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeState()
        {
            Modifiers.Clear();
            // Unsubscribing before subscribing keeps a single handler even if this reset runs more
            // than once.
            Core.OnCoreDisable -= Clear;
            Core.OnCoreDisable += Clear;
        }

        public static void SetModifier(Core owner, string groupKey, object source, int additionalCapacity)
        {
            if (owner == null || string.IsNullOrWhiteSpace(groupKey) || source == null)
            {
                return;
            }

            if (!Modifiers.TryGetValue(owner, out var ownerModifiers))
            {
                ownerModifiers = new Dictionary<string, Dictionary<object, int>>();
                Modifiers.Add(owner, ownerModifiers);
            }

            if (!ownerModifiers.TryGetValue(groupKey, out var sourceModifiers))
            {
                sourceModifiers = new Dictionary<object, int>();
                ownerModifiers.Add(groupKey, sourceModifiers);
            }

            // A source holds one value per group, so setting it again replaces the old bonus
            // rather than adding to it.
            sourceModifiers[source] = additionalCapacity;
        }

        public static void RemoveModifier(Core owner, string groupKey, object source)
        {
            if (owner == null || string.IsNullOrWhiteSpace(groupKey) || source == null)
            {
                return;
            }

            if (!Modifiers.TryGetValue(owner, out var ownerModifiers) ||
                !ownerModifiers.TryGetValue(groupKey, out var sourceModifiers))
            {
                return;
            }

            // Empty inner dictionaries are pruned, so an owner with no modifiers leaves no entry
            // behind.
            sourceModifiers.Remove(source);
            if (sourceModifiers.Count == 0)
            {
                ownerModifiers.Remove(groupKey);
            }

            if (ownerModifiers.Count == 0)
            {
                Modifiers.Remove(owner);
            }
        }

        public static int GetModifiedMaxCount(Core owner, string groupKey, int baseMaxCount)
        {
            // The sum is kept in a long, and the base is raised to at least 1. Example: a base of
            // 3 with bonuses of 2 and minus 1 gives 4. A base of 2 with minus 5 gives minus 3,
            // which is returned as 1. A sum above int.MaxValue returns int.MaxValue.
            long result = Mathf.Max(1, baseMaxCount);

            if (owner == null || string.IsNullOrWhiteSpace(groupKey) ||
                !Modifiers.TryGetValue(owner, out var ownerModifiers) ||
                !ownerModifiers.TryGetValue(groupKey, out var sourceModifiers))
            {
                return (int)result;
            }

            foreach (int additionalCapacity in sourceModifiers.Values)
            {
                result += additionalCapacity;
            }

            return result <= int.MaxValue ? Mathf.Max(1, (int)result) : int.MaxValue;
        }

        public static void Clear(Core owner)
        {
            if (owner != null)
            {
                Modifiers.Remove(owner);
            }
        }
    }
}
