namespace DALROVO.Extraction
{
    /// <summary>
    /// The grid of the profile that holds items of a container type, if that container has one.
    /// </summary>
    internal static class ExtractionProfileGrids
    {
        public static ExtractionItemGrid Find(ExtractionProfileSaveData profile, ExtractionInventoryContainerType container)
        {
            switch (container)
            {
                case ExtractionInventoryContainerType.Stash:
                    return profile.Stash;
                case ExtractionInventoryContainerType.SecureContainer:
                case ExtractionInventoryContainerType.BaseSecureContainer:
                    return profile.SecureContainer;
                case ExtractionInventoryContainerType.RecoveryHolding:
                    return profile.RecoveryHolding;
                case ExtractionInventoryContainerType.Carry:
                case ExtractionInventoryContainerType.PersonalBackpack:
                    return profile.CarryGrid;
                case ExtractionInventoryContainerType.RaidBackpack:
                    return profile.ActiveRaidInventory?.RaidBackpack;
                case ExtractionInventoryContainerType.RaidSecureContainer:
                    return profile.ActiveRaidInventory?.SecureContainer;
                default:
                    return null;
            }
        }
    }
}
