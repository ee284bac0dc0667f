/*
 * A transfer checks the receipt first, then the entry's state and the secure rules, finds a free
 * spot in the chosen grid (rotated if the item allows), places and registers the item with its
 * ownership, and marks the entry Acquired. A failure after the free spot is found undoes the grid
 * placement and the item registration.
 */
namespace DALROVO.Extraction
{
    /// <summary>
    /// Takes an extractable entry out of a raid container into the raid backpack or the secure
    /// container, as a new item whose instance id is the receipt id. A receipt already taken is
    /// reported as deferred, so a retried transfer changes nothing.
    /// </summary>
    public static class ExtractionContainerTransferService
    {
        public static bool TryTransfer(
            ExtractionProfileSaveData profile,
            ExtractionRaidInventoryState inventory,
            IExtractionItemCatalog catalog,
            string containerId,
            string entryId,
            ExtractionInventoryContainerType targetType,
            string receiptId,
            out string itemInstanceId,
            out ExtractionContainerTransferResult result)
        {
            itemInstanceId = null;
            result = ExtractionContainerTransferResult.Failed;
            ExtractionRaidLootManifest manifest = profile?.ActiveRaid?.Content?.LootManifest;
            if (manifest == null || inventory == null || catalog == null || string.IsNullOrEmpty(receiptId) ||
                !manifest.TryGetContainer(containerId, out ExtractionRaidContainerManifest container))
            {
                return false;
            }

            profile.EnsureInitialized();
            // The receipt id doubles as the new item's instance id, so finding it in the profile
            // means this transfer already ran; the caller gets the same id back and nothing
            // changes.
            if (profile.Items.TryGet(receiptId, out _))
            {
                itemInstanceId = receiptId;
                result = ExtractionContainerTransferResult.Deferred;
                return true;
            }

            ExtractionContainerLootEntry entry = container.Entries.Find(e => e != null && e.EntryId == entryId);
            bool secure = targetType == ExtractionInventoryContainerType.SecureContainer;
            // Only Extractable entries move; the secure container also needs the entry's own flag
            // and the definition's secure policy.
            if (entry == null || entry.State != ExtractionContainerLootEntryState.Extractable ||
                !catalog.TryGetItemDefinition(entry.DefinitionId, out ExtractionItemDefinition definition) ||
                (secure && (!entry.CanEnterSecureContainer || !ExtractionItemActionPolicyService.CanPlaceInSecure(definition))))
            {
                return false;
            }

            ExtractionItemGrid grid = secure ? inventory.SecureContainer : inventory.RaidBackpack;
            if (grid == null || !grid.TryFindFreeSlotWithRotation(definition.Width, definition.Height, definition.CanRotate, out int x, out int y, out bool rotated))
            {
                return false;
            }

            // The new item records its source as a raid container with this container's id.
            var item = new ExtractionItemInstance(receiptId, entry.DefinitionId, entry.Quantity, "RaidContainer", containerId);
            // The definition's policy is applied before placement, so the stored instance carries
            // it.
            ExtractionItemActionPolicyService.ApplyDefinitionPolicyToInstance(definition, item);
            if (!grid.TryPlace(item, definition, x, y, rotated) || !profile.Items.Register(item) ||
                !profile.Ownership.Register(receiptId, secure ? ExtractionInventoryContainerType.SecureContainer : ExtractionInventoryContainerType.RaidBackpack))
            {
                // Undoes the placement and item record; the entry stays Extractable, so the
                // transfer can be retried.
                grid.TryRemove(receiptId);
                profile.Items.TryRemove(receiptId);
                return false;
            }

            // Acquired keeps the entry from being transferred again under a different receipt.
            entry.State = ExtractionContainerLootEntryState.Acquired;
            itemInstanceId = receiptId;
            result = ExtractionContainerTransferResult.Succeeded;
            return true;
        }
    }
}
