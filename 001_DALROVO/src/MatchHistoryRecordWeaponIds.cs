/*
 * Returns the distinct, non-blank weapon IDs of a match record. Only the first non-empty source is
 * read, in this order: typed data snapshots, then older snapshots, then the plain ID list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALROVO.CoreSystem;

namespace DALROVO
{
    /// <summary>Resolves stable weapon DataIDs from the schema-versioned match history snapshots.</summary>
    public static class MatchHistoryRecordWeaponIds
    {
        public static IEnumerable<string> Get(MatchHistoryRecord record)
        {
            if (record == null) return Array.Empty<string>();

            // A non-empty list wins even if every ID in it is blank, which yields an empty result
            // without trying the older sources; IDs differing only in case are both kept.
            if (record.WeaponDataSnapshots is { Count: > 0 })
                return record.WeaponDataSnapshots
                    .Select(snapshot => snapshot?.WeaponID)
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Distinct(StringComparer.Ordinal);

            if (record.WeaponSnapshots is { Count: > 0 })
                return record.WeaponSnapshots
                    .Select(snapshot => snapshot?.WeaponId)
                    .Where(id => !string.IsNullOrWhiteSpace(id))
                    .Distinct(StringComparer.Ordinal);

            return record.WeaponIDs?
                .Where(id => !string.IsNullOrWhiteSpace(id))
                .Distinct(StringComparer.Ordinal)
                ?? (IEnumerable<string>)Array.Empty<string>();
        }
    }
}
