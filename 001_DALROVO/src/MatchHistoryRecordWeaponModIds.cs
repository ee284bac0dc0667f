/*
 * Builds a weapon mod ID set from a match record, using typed data snapshots when present and
 * otherwise flattening the affix IDs of the older snapshots.
 */
using System;
using System.Linq;
using DALROVO.CoreSystem;

namespace DALROVO
{
    /// <summary>Resolves stable affix IDs, preferring typed data snapshots over legacy flattened lists.</summary>
    public static class MatchHistoryRecordWeaponModIds
    {
        public static WeaponModIdSet Get(MatchHistoryRecord record)
        {
            if (record == null)
                return new WeaponModIdSet(Array.Empty<string>(), Array.Empty<string>());

            if (record.WeaponDataSnapshots is { Count: > 0 })
                return WeaponModIdSet.FromSavedWeapons(record.WeaponDataSnapshots);

            // Null snapshots or null affix lists contribute nothing; this code itself filters
            // neither blank nor duplicate IDs.
            if (record.WeaponSnapshots is { Count: > 0 })
                return new WeaponModIdSet(record.WeaponSnapshots
                    .SelectMany(snapshot => snapshot?.AffixIds ?? new System.Collections.Generic.List<string>()),
                    Array.Empty<string>());

            return new WeaponModIdSet(Array.Empty<string>(), Array.Empty<string>());
        }
    }
}
