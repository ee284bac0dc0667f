namespace DALROVO.Extraction
{
    /// <summary>
    /// Where an owned item is: a base store, a raid container, an equipment slot, or a terminal
    /// place (sold, consumed, destroyed) that it never leaves. Saves store the int value, so new
    /// values go at the end.
    /// </summary>
    public enum ExtractionInventoryContainerType
    {
        Stash,
        SecureContainer,
        Equipment,
        RecoveryHolding,
        PendingRecovery,
        StorageCarryover,
        DurableStorage,
        RaidBackpack,
        RaidSecureContainer,
        Backpack,
        Carry,
        Loot,
        CorpseLoot,
        CorpseReclaimable,
        WorldPickupInstance,
        WorldItemSpawningLocation,
        BlackMarketDelivery,
        BossCompensated,
        CoreLoans,
        CoreLocalLoans,
        Sold,
        Consumed,
        Destroyed,
        SettlementDestroyed,

        // Other spellings of one place: every equipment slot (base or raid, told apart by the
        // "base-equipment"/"raid-equipment" subtype), the secure container (at the base and the one
        // a raid keeps), the raid's view of it, the base carry grid, the raid backpack, and the
        // stash that crafting and weapon growth take from and fill.
        EquipmentSlot = Equipment,
        BaseEquipment = Equipment,
        BaseEquipmentSlot = Equipment,
        Equipped = Equipment,
        RaidEquipment = Equipment,
        ActiveRaidEquipment = Equipment,
        SecuredOutbox = SecureContainer,
        BaseSecureContainer = SecureContainer,
        RaidTemporarySecureCache = RaidSecureContainer,
        PersonalBackpack = Carry,
        CarryBend = Carry,
        RunCarriedContainer = Carry,
        RaidBackpackStart = RaidBackpack,
        RaidBag = RaidBackpack,
        MainBag = Stash,
        MainBackpack = Stash,
    }
}
