namespace DALROVO.Extraction
{
    /// <summary>
    /// The grid of the profile that holds items of a container type, if that container has one
    /// (raid containers are looked up in a staged raid inventory when one is given), and the steps
    /// that add a new item to the profile or take one out.
    /// </summary>
    internal static class ExtractionProfileGrids
    {
        public static ExtractionItemGrid Find(ExtractionProfileSaveData profile, ExtractionInventoryContainerType container, ExtractionRaidInventoryState raidInventory = null)
        {
            switch (container)
            {
                case ExtractionInventoryContainerType.Stash:
                    return profile.Stash;
                case ExtractionInventoryContainerType.SecureContainer:
                    return profile.SecureContainer;
                case ExtractionInventoryContainerType.RecoveryHolding:
                    return profile.RecoveryHolding;
                case ExtractionInventoryContainerType.Carry:
                    return profile.CarryGrid;
                case ExtractionInventoryContainerType.RaidBackpack:
                    return (raidInventory ?? profile.ActiveRaidInventory)?.RaidBackpack;
                case ExtractionInventoryContainerType.RaidSecureContainer:
                    return (raidInventory ?? profile.ActiveRaidInventory)?.SecureContainer;
                default:
                    return null;
            }
        }

        /// <summary>
        /// Registers a new item, owns it in the container and places it in that container's grid
        /// (when it has one); undoes the steps taken when one fails.
        /// </summary>
        public static bool TryAdd(ExtractionProfileSaveData profile, ExtractionItemInstance item, ExtractionItemDefinition definition, ExtractionInventoryContainerType container, int x, int y, bool rotated)
        {
            if (!profile.Items.Register(item))
            {
                return false;
            }

            ExtractionItemGrid grid = Find(profile, container);
            if (!profile.Ownership.Register(item.InstanceId, container) ||
                (grid != null && !grid.TryPlace(item, definition, x, y, rotated)))
            {
                profile.Ownership.TryRemove(item.InstanceId);
                profile.Items.TryRemove(item.InstanceId);
                return false;
            }

            return true;
        }

        /// <summary>
        /// Takes an item out of the profile: its grid placement (wherever it lies; in a raid the
        /// secure container's items lie in the raid's grid), its ownership and the instance.
        /// </summary>
        public static void Remove(ExtractionProfileSaveData profile, string itemInstanceId, ExtractionInventoryContainerType container, ExtractionRaidInventoryState raidInventory = null)
        {
            ExtractionRaidInventoryState raid = raidInventory ?? profile.ActiveRaidInventory;
            Find(profile, container, raidInventory)?.TryRemove(itemInstanceId);
            raid?.RaidBackpack?.TryRemove(itemInstanceId);
            raid?.SecureContainer?.TryRemove(itemInstanceId);
            profile.Ownership.TryRemove(itemInstanceId);
            profile.Items.TryRemove(itemInstanceId);
        }
    }
}
