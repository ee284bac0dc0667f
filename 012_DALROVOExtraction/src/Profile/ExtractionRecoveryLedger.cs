/*
 * Keeps one recovery entry per lost item instance and moves it to Recovered at most once. Every
 * lookup goes through Find, which matches on the item instance id alone.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// The items lost in earlier runs, each once, until they are recovered.
    /// </summary>
    [Serializable]
    public sealed class ExtractionRecoveryLedger
    {
        /// <summary>
        /// Starts empty for a new ledger. A deserialized ledger with no list gets one from
        /// ExtractionProfileSaveData.EnsureInitialized.
        /// </summary>
        public List<ExtractionRecoveryEntry> Entries = new List<ExtractionRecoveryEntry>();

        public bool RegisterLostItem(string snapshotId, string itemInstanceId)
        {
            // A known id is refused whatever its state, so an item that was already recovered is
            // not registered again. The snapshot id is not checked and may be empty.
            if (string.IsNullOrEmpty(itemInstanceId) || Find(itemInstanceId) != null)
            {
                return false;
            }

            Entries.Add(new ExtractionRecoveryEntry
            {
                SnapshotId = snapshotId,
                ItemInstanceId = itemInstanceId,
                State = ExtractionRecoveryItemState.Lost
            });
            return true;
        }

        public bool TryGetState(string itemInstanceId, out ExtractionRecoveryItemState state)
        {
            ExtractionRecoveryEntry entry = Find(itemInstanceId);
            // When the id is unknown, state holds the enum default, which is Lost. Only the return
            // value tells an unknown item from a lost one.
            state = entry?.State ?? default;
            return entry != null;
        }

        /// <summary>
        /// Only an item that is still lost or on a corpse can be recovered.
        /// </summary>
        public bool TryMarkRecovered(string itemInstanceId)
        {
            ExtractionRecoveryEntry entry = Find(itemInstanceId);
            // Both Lost and OnCorpse move straight to Recovered. A second call returns false, so
            // only the first call reports a change.
            if (entry == null || entry.State == ExtractionRecoveryItemState.Recovered)
            {
                return false;
            }

            entry.State = ExtractionRecoveryItemState.Recovered;
            return true;
        }

        private ExtractionRecoveryEntry Find(string itemInstanceId)
        {
            // A linear search that returns the first match and skips null entries.
            return Entries.Find(e => e != null && e.ItemInstanceId == itemInstanceId);
        }
    }
}
