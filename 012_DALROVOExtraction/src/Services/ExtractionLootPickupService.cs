namespace DALROVO.Extraction
{
    /// <summary>
    /// Puts a raid pickup into the raid inventory: into the secure container when asked and the
    /// item may go there, otherwise into the raid backpack, at the given cell; the item is then
    /// registered and owned there.
    /// </summary>
    public static class ExtractionLootPickupService
    {
        public static bool TryPickup(
            ExtractionProfileSaveData profile,
            ExtractionRaidInventoryState inventory,
            ExtractionLootPickup pickup,
            ExtractionPickupTarget target,
            int x,
            int y,
            bool rotated)
        {
            if (profile == null || inventory == null || pickup == null || !pickup.IsValid)
            {
                return false;
            }

            profile.EnsureInitialized();
            if (profile.Items.TryGet(pickup.Item.InstanceId, out _))
            {
                return false;
            }

            bool secure = target == ExtractionPickupTarget.SecureContainer;
            if (secure && (!pickup.CanEnterSecureContainer || !ExtractionItemActionPolicyService.CanPlaceInSecure(pickup.Definition)))
            {
                return false;
            }

            ExtractionItemGrid grid = secure ? inventory.SecureContainer : inventory.RaidBackpack;
            if (grid == null || !grid.TryPlace(pickup.Item, pickup.Definition, x, y, rotated))
            {
                return false;
            }

            ExtractionInventoryContainerType container = secure
                ? ExtractionInventoryContainerType.SecureContainer
                : ExtractionInventoryContainerType.RaidBackpack;
            if (!profile.Items.Register(pickup.Item) || !profile.Ownership.Register(pickup.Item.InstanceId, container))
            {
                grid.TryRemove(pickup.Item.InstanceId);
                profile.Items.TryRemove(pickup.Item.InstanceId);
                return false;
            }

            return true;
        }
    }
}
