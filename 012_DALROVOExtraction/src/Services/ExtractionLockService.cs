namespace DALROVO.Extraction
{
    /// <summary>
    /// Opens a lock of the active raid's map with a key. Without a key the lock stays visible but
    /// locked; a key that does not fit is refused; a fitting key opens it once and, when it wears
    /// by use, loses one durability (and is used up at zero).
    /// </summary>
    public static class ExtractionLockService
    {
        public static bool TryUnlock(ExtractionProfileSaveData profile, ExtractionPlayableConfig config, string lockId, string keyItemInstanceId, ref ExtractionUnlockResult result)
        {
            ExtractionRaidSession raid = profile?.ActiveRaid;
            ExtractionLockDefinition lockDefinition = raid == null || config == null
                ? null
                : config.LockDefinitions.Find(l => l != null && l.LockId == lockId && l.MapId == raid.MapId);
            if (lockDefinition == null)
            {
                result = ExtractionUnlockResult.Failed;
                return false;
            }

            raid.EnsureInitialized();
            if (raid.Content.OpenedLockIds.Contains(lockId))
            {
                result = ExtractionUnlockResult.AlreadyUnlocked;
                return true;
            }

            if (string.IsNullOrEmpty(keyItemInstanceId))
            {
                result = ExtractionUnlockResult.LockedButVisible;
                return true;
            }

            if (!profile.Items.TryGet(keyItemInstanceId, out ExtractionItemInstance key) ||
                !lockDefinition.CompatibleKeyDefinitionIds.Contains(key.DefinitionId) ||
                !config.TryGetItemDefinition(key.DefinitionId, out ExtractionItemDefinition keyDefinition))
            {
                result = ExtractionUnlockResult.Failed;
                return false;
            }

            if (ExtractionItemActionPolicyService.GetPolicy(keyDefinition).ConsumptionType == ExtractionItemConsumptionType.DeductsDurability &&
                --key.CurrentDurability <= 0 &&
                profile.Ownership.TryGetContainer(keyItemInstanceId, out ExtractionInventoryContainerType container))
            {
                ExtractionProfileGrids.Remove(profile, keyItemInstanceId, container);
            }

            raid.Content.OpenedLockIds.Add(lockId);
            result = ExtractionUnlockResult.Unlocked;
            return true;
        }
    }
}
