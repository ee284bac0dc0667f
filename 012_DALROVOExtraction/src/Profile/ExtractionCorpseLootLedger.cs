/*
 * Records which items lie on each corpse left by a failed run and works out which of them are
 * still there to loot. A corpse is added once from a lost-run snapshot. Later lookups go through a
 * private search by corpse id and subtract the looted list from the item list.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// The corpses of failed runs, one record per corpse id.
    /// </summary>
    [Serializable]
    public sealed class ExtractionCorpseLootLedger
    {
        public List<ExtractionCorpseLootRecord> Records = new List<ExtractionCorpseLootRecord>();

        public bool ContainsCorpse(string corpseId)
        {
            return Find(corpseId) != null;
        }

        /// <summary>
        /// Lays the snapshot's lost items on a new corpse.
        /// </summary>
        public bool RegisterCorpse(string corpseId, ExtractionLostRunSnapshot snapshot)
        {
            // Empty ids, a null snapshot and a corpse id already recorded are all refused, so each
            // corpse id has at most one record.
            if (string.IsNullOrEmpty(corpseId) || snapshot == null || ContainsCorpse(corpseId))
            {
                return false;
            }

            Records.Add(new ExtractionCorpseLootRecord
            {
                CorpseId = corpseId,
                SnapshotId = snapshot.SnapshotId,
                MapId = snapshot.MapId,
                DeathRegion = snapshot.DeathRegion,
                ItemInstanceIds = new List<string>(snapshot.LostItemInstanceIds ?? new List<string>())
            });
            return true;
        }

        /// <summary>
        /// The corpse's items that were not looted yet; false when there are none.
        /// </summary>
        public bool TryGetAvailableItemIds(string corpseId, List<string> results)
        {
            if (results == null)
            {
                return false;
            }

            // The results list is cleared before the record is looked up, so a caller never sees
            // ids left from an earlier call, even when false is returned.
            results.Clear();
            ExtractionCorpseLootRecord record = Find(corpseId);
            if (record?.ItemInstanceIds == null)
            {
                return false;
            }

            // Items lying on the corpse minus those looted: with items [a, b, c] and looted [b],
            // the results are [a, c] and the call returns true. A null looted list counts as
            // nothing looted.
            foreach (string id in record.ItemInstanceIds)
            {
                if (record.LootedItemInstanceIds == null || !record.LootedItemInstanceIds.Contains(id))
                {
                    results.Add(id);
                }
            }

            return results.Count > 0;
        }

        private ExtractionCorpseLootRecord Find(string corpseId)
        {
            // A null or empty id returns null without a scan. Null records are skipped, and the
            // first match wins.
            return string.IsNullOrEmpty(corpseId) ? null : Records.Find(r => r != null && r.CorpseId == corpseId);
        }
    }
}
