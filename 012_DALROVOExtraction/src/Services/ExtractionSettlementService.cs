/*
 * Closes the profile's active raid by moving item ownership between containers. CompleteSuccess
 * sends the listed items to the stash. TryCompleteFailure routes lost, secured and kept items to
 * the corpse, the secure container and the stash, records the lost items for recovery and
 * registers a corpse. Each clears the raid only after all its moves succeed, and each requires
 * profile.ActiveRaid to be set.
 */
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Closes a raid on the profile. Success brings the carried items home to the stash (equipped
    /// ones are moved by the caller). Failure leaves the lost items on a corpse and in the recovery
    /// ledger, returns the secured items to the secure container and the kept ones to the stash.
    /// Both clear the active raid.
    /// </summary>
    public static class ExtractionSettlementService
    {
        public static bool CompleteSuccess(ExtractionProfileSaveData profile, List<string> successItemIds)
        {
            if (profile?.ActiveRaid == null || successItemIds == null)
            {
                return false;
            }

            profile.EnsureInitialized();
            foreach (string id in successItemIds)
            {
                // Ownership is read only after EnsureInitialized. An id with no recorded container
                // aborts the whole call and leaves the raid active.
                if (!profile.Ownership.TryGetContainer(id, out ExtractionInventoryContainerType container))
                {
                    return false;
                }

                // Items in ActiveRaidEquipment stay where they are; items in any other container
                // move to the stash.
                if (container != ExtractionInventoryContainerType.ActiveRaidEquipment &&
                    !profile.Ownership.TryMove(id, container, ExtractionInventoryContainerType.Stash))
                {
                    return false;
                }
            }

            ClearActiveRaid(profile);
            return true;
        }

        public static bool TryCompleteFailure(
            ExtractionProfileSaveData profile,
            string snapshotId,
            string mapId,
            List<string> lostItemIds,
            List<string> secureItemIds,
            List<string> keptItemIds,
            ExtractionFailureContext failureContext,
            string explicitCorpseId,
            ExtractionCorpseLootLedger corpseLoot,
            ref ExtractionLostRunSnapshot snapshot)
        {
            if (profile?.ActiveRaid == null || string.IsNullOrEmpty(snapshotId) || corpseLoot == null)
            {
                return false;
            }

            profile.EnsureInitialized();
            // The lost ids are copied before any move, so a null list becomes an empty snapshot
            // list and later changes to the caller's list do not reach the snapshot.
            var lostRun = new ExtractionLostRunSnapshot(snapshotId, mapId)
            {
                DeathRegion = failureContext?.FailureRoomName,
                LostItemInstanceIds = new List<string>(lostItemIds ?? new List<string>())
            };
            // Moves run in the order lost, secured, kept. A null list moves nothing, and an item
            // already in its target container is not moved.
            if (!MoveAll(profile, lostItemIds, ExtractionInventoryContainerType.CorpseLoot) ||
                !MoveAll(profile, secureItemIds, ExtractionInventoryContainerType.SecureContainer) ||
                !MoveAll(profile, keptItemIds, ExtractionInventoryContainerType.Stash))
            {
                return false;
            }

            foreach (string id in lostRun.LostItemInstanceIds)
            {
                profile.Recovery.RegisterLostItem(snapshotId, id);
                // Find takes the first recovery entry for that item id and marks it as lying on
                // the corpse.
                ExtractionRecoveryEntry entry = profile.Recovery.Entries.Find(e => e != null && e.ItemInstanceId == id);
                if (entry != null)
                {
                    entry.State = ExtractionRecoveryItemState.OnCorpse;
                }
            }

            // A corpse is registered only when something was lost. With no explicit id, its name
            // comes from the snapshot: for example, snapshot "s1" gives "corpse-s1".
            if (lostRun.LostItemInstanceIds.Count > 0 &&
                !corpseLoot.RegisterCorpse(string.IsNullOrEmpty(explicitCorpseId) ? "corpse-" + snapshotId : explicitCorpseId, lostRun))
            {
                return false;
            }

            ClearActiveRaid(profile);
            // snapshot is assigned only on success, so a failed call leaves the caller's ref value
            // unchanged.
            snapshot = lostRun;
            return true;
        }

        private static bool MoveAll(ExtractionProfileSaveData profile, List<string> ids, ExtractionInventoryContainerType target)
        {
            foreach (string id in ids ?? new List<string>())
            {
                if (!profile.Ownership.TryGetContainer(id, out ExtractionInventoryContainerType container) ||
                    (container != target && !profile.Ownership.TryMove(id, container, target)))
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Resets the raid, its id, its inventory and the elapsed time, so the profile no longer
        /// has an active raid.
        /// </summary>
        private static void ClearActiveRaid(ExtractionProfileSaveData profile)
        {
            profile.ActiveRaid = null;
            profile.activeRaidId = null;
            profile.ActiveRaidInventory = null;
            profile.ActiveRaidElapsedSeconds = 0f;
        }
    }
}
