/*
 * Immutable key for one variant decision, made of cycle, level type, ordinal within that cycle and
 * type group, and blueprint step. Equality and hashing use all four fields. Ordering sorts by
 * cycle, then level type, then ordinal, then step, so sorted collections keep each cycle's entries
 * together, grouped by type. CompareTo returns zero exactly when Equals is true.
 */
using System;

namespace DALROVO.Utilities.BlueprintV2
{
    // Stable identity of one scroll-up decision inside a CycleIndex/LevelType group.
    [Serializable]
    public readonly struct VariantSelectionCoordinate : IEquatable<VariantSelectionCoordinate>, IComparable<VariantSelectionCoordinate>
    {
        public readonly int CycleIndex;
        public readonly LevelType LevelType;
        public readonly int EntryOrdinal; // 0-based within this CycleIndex+LevelType group
        public readonly int EntryStep;    // 0-based blueprint index

        public VariantSelectionCoordinate(int cycleIndex, LevelType levelType, int entryOrdinal, int entryStep)
        {
            CycleIndex = cycleIndex;
            LevelType = levelType;
            EntryOrdinal = entryOrdinal;
            EntryStep = entryStep;
        }

        public bool Equals(VariantSelectionCoordinate other)
            => CycleIndex == other.CycleIndex
            && LevelType == other.LevelType
            && EntryOrdinal == other.EntryOrdinal
            && EntryStep == other.EntryStep;

        public override bool Equals(object obj)
            => obj is VariantSelectionCoordinate other && Equals(other);

        public int CompareTo(VariantSelectionCoordinate other)
        {
            int c = CycleIndex.CompareTo(other.CycleIndex);
            if (c != 0) return c;
            // The enum is cast to int, so level types are ordered by their numeric values, not by
            // their names.
            c = ((int)LevelType).CompareTo((int)other.LevelType);
            if (c != 0) return c;
            c = EntryOrdinal.CompareTo(other.EntryOrdinal);
            if (c != 0) return c;
            // EntryStep is compared last, so it only breaks ties between coordinates whose cycle,
            // type and ordinal all match.
            return EntryStep.CompareTo(other.EntryStep);
        }

        public override int GetHashCode()
        {
            // Same 397 multiply-and-XOR mix as the resume cursor. Overflow wraps, and the enum is
            // folded in by its numeric value.
            unchecked
            {
                int hash = CycleIndex;
                hash = hash * 397 ^ (int)LevelType;
                hash = hash * 397 ^ EntryOrdinal;
                hash = hash * 397 ^ EntryStep;
                return hash;
            }
        }
    }
}
