/*
 * Identifies one held child ability by owner core, child ability asset and slot string, as a value
 * key for hash-based lookups. Equality and hashing use the same three fields, so equal keys always
 * hash alike.
 */
using System;
using DALROVO.CoreSystem;

namespace DALROVO.AbilitySystem.EffectComponents
{
    public readonly struct HeldAbilityKey : IEquatable<HeldAbilityKey>
    {
        public readonly Core OwnerCore;
        public readonly AbilityDataSO ChildAbility;
        public readonly string SlotKey;

        public HeldAbilityKey(
            Core ownerCore,
            AbilityDataSO childAbility,
            string slotKey)
        {
            OwnerCore = ownerCore;
            ChildAbility = childAbility;
            // Null slots are stored as empty, so a key built with null matches one built with "".
            // Only a default instance keeps a null slot.
            SlotKey = slotKey ?? string.Empty;
        }

        public bool IsValid =>
            OwnerCore != null && ChildAbility != null;

        public bool Equals(HeldAbilityKey other)
        {
            // Owner and ability match only by reference identity. Slots are compared
            // case-sensitively, char by char.
            return
                ReferenceEquals(OwnerCore, other.OwnerCore) &&
                ReferenceEquals(ChildAbility, other.ChildAbility) &&
                string.Equals(
                    SlotKey,
                    other.SlotKey,
                    StringComparison.Ordinal);
        }

        public override bool Equals(object obj)
        {
            return obj is HeldAbilityKey other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                int hash = OwnerCore != null
                    ? OwnerCore.GetHashCode()
                    : 0;

                // Each step multiplies the running hash by 397 and XORs in the next field.
                // Unchecked lets overflow wrap.
                hash = hash * 397 ^ (ChildAbility != null
                    ? ChildAbility.GetHashCode()
                    : 0);

                hash = hash * 397 ^ (SlotKey != null
                    ? StringComparer.Ordinal.GetHashCode(SlotKey)
                    : 0);

                return hash;
            }
        }
    }
}
