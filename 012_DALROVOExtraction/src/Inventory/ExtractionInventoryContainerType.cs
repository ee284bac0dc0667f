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
        BaseSecureContainer,
        Equipment,
        EquipmentSlot,
        BaseEquipment,
        BaseEquipmentSlot,
        Equipped,
        RecoveryHolding,
        PendingRecovery,
        StorageCarryover,
        DurableStorage,
        SecuredOutbox,
        RaidBackpack,
        RaidBackpackStart,
        RaidBag,
        RaidSecureContainer,
        RaidTemporarySecureCache,
        RaidEquipment,
        ActiveRaidEquipment,
        PersonalBackpack,
        MainBackpack,
        MainBag,
        Backpack,
        Carry,
        CarryBend,
        RunCarriedContainer,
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
    }
}
