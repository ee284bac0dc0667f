/*
 * Looting finds the corpse's record, requires the item to be listed on it and not yet looted, and
 * then leaves the move to the recovery service.
 */
namespace DALROVO.Extraction
{
    /// <summary>
    /// Loots one item back from a given corpse into the recovery holding.
    /// </summary>
    public static class ExtractionCorpseLootService
    {
        public static bool TryLootCorpseItem(ExtractionProfileSaveData profile, ExtractionCorpseLootLedger corpseLoot, string corpseId, string itemInstanceId)
        {
            ExtractionCorpseLootRecord record = corpseLoot?.Records.Find(r => r != null && r.CorpseId == corpseId);
            // A record with no looted list counts as nothing looted yet.
            return record?.ItemInstanceIds != null && record.ItemInstanceIds.Contains(itemInstanceId) &&
                   (record.LootedItemInstanceIds == null || !record.LootedItemInstanceIds.Contains(itemInstanceId)) &&
                   ExtractionRecoveryService.TryRecoverCorpseItem(profile, itemInstanceId);
        }
    }
}
