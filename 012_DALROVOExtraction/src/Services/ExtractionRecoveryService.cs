/*
 * Both public paths go through TryRecover. It requires the expected recovery state, an existing
 * item and a recorded owner, moves ownership to RecoveryHolding, and then marks the item
 * recovered. The corpse path also records the item as looted on its corpse record.
 */
namespace DALROVO.Extraction
{
    /// <summary>
    /// Brings a lost item back to the recovery holding: from its corpse (it must lie on one) or
    /// by buyback (it must still be lost). The caller places it in the holding grid.
    /// </summary>
    public static class ExtractionRecoveryService
    {
        public static bool TryRecoverCorpseItem(ExtractionProfileSaveData profile, string itemInstanceId)
        {
            if (!TryRecover(profile, itemInstanceId, ExtractionRecoveryItemState.OnCorpse))
            {
                return false;
            }

            // Only the first record listing the item is marked, and an item already marked isn't
            // added again.
            ExtractionCorpseLootRecord record = profile.CorpseLoot.Records.Find(r => r?.ItemInstanceIds != null && r.ItemInstanceIds.Contains(itemInstanceId));
            if (record != null && !record.LootedItemInstanceIds.Contains(itemInstanceId))
            {
                record.LootedItemInstanceIds.Add(itemInstanceId);
            }

            return true;
        }

        public static bool TryRecoverBuybackItem(ExtractionProfileSaveData profile, string itemInstanceId)
        {
            return TryRecover(profile, itemInstanceId, ExtractionRecoveryItemState.Lost);
        }

        private static bool TryRecover(ExtractionProfileSaveData profile, string itemInstanceId, ExtractionRecoveryItemState expected)
        {
            if (profile == null)
            {
                return false;
            }

            profile.EnsureInitialized();
            // The checks run in order and stop at the first failure. The ownership move comes
            // last, so it is attempted only when the state, item and owner all match.
            if (!profile.Recovery.TryGetState(itemInstanceId, out ExtractionRecoveryItemState state) || state != expected ||
                !profile.Items.TryGet(itemInstanceId, out _) ||
                !profile.Ownership.TryGetContainer(itemInstanceId, out ExtractionInventoryContainerType container) ||
                !profile.Ownership.TryMove(itemInstanceId, container, ExtractionInventoryContainerType.RecoveryHolding))
            {
                return false;
            }

            return profile.Recovery.TryMarkRecovered(itemInstanceId);
        }
    }
}
