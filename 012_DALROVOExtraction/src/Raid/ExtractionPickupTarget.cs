namespace DALROVO.Extraction
{
    /// <summary>
    /// Where a picked-up item goes: the raid backpack, the secure container, or the player's own
    /// inventory (the backpack unless the item belongs in the secure container).
    /// </summary>
    public enum ExtractionPickupTarget
    {
        SelfInventory,
        RaidBackpack,
        Backpack,
        SecureContainer,
    }
}
