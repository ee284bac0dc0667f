namespace DALROVO.Extraction
{
    /// <summary>
    /// The equipment slot an item fits.
    /// </summary>
    public enum ExtractionEquipmentSlotType
    {
        None,
        Weapon,
        PrimaryWeapon,
        Card,
        Relic,
    }
}
