/*
 * Identifies a temporary child ability by its target core, child ability asset and slot string,
 * for use as a dictionary or set key. Equality compares the two objects by reference and the slot
 * ordinally.
 */
using System;
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO.AbilitySystem.EffectComponents
{
    public readonly struct TemporaryChildAbilityKey : IEquatable<TemporaryChildAbilityKey>
    {
        public readonly Core TargetCore;
        public readonly AbilityDataSO ChildAbility;
        public readonly string SlotKey;

        public TemporaryChildAbilityKey(Core targetCore, AbilityDataSO childAbility, string slotKey)
        {
            TargetCore = targetCore;
            ChildAbility = childAbility;
            // A null slot is stored as an empty string, so null and empty slots compare equal and
            // hash alike.
            SlotKey = slotKey ?? string.Empty;
        }

        /// <summary>
        /// A default-constructed key has both references null, so it reports invalid.
        /// </summary>
        public bool IsValid => TargetCore != null && ChildAbility != null;

        public bool Equals(TemporaryChildAbilityKey other)
        {
            return ReferenceEquals(TargetCore, other.TargetCore) &&
                   ReferenceEquals(ChildAbility, other.ChildAbility) &&
                   string.Equals(SlotKey, other.SlotKey, StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return obj is TemporaryChildAbilityKey other && Equals(other);
        }

        public override int GetHashCode()
        {
            // Each step multiplies the running hash by 397 and XORs in the next field; unchecked
            // lets the multiplication wrap on overflow instead of throwing.
            unchecked
            {
                int hash = TargetCore != null ? TargetCore.GetHashCode() : 0;
                hash = (hash * 397) ^ (ChildAbility != null ? ChildAbility.GetHashCode() : 0);
                hash = (hash * 397) ^ (SlotKey != null ? StringComparer.Ordinal.GetHashCode(SlotKey) : 0);
                return hash;
            }
        }
    }
}
