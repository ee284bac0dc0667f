namespace DALROVO.Extraction
{
    /// <summary>
    /// The action policy an item takes from its config row. Custom means the row's own policy.
    /// </summary>
    public enum ExtractionItemActionPreset
    {
        Loot = 0,
        Weapon = 1,
        Card = 2,
        Relic = 3,
        Consumable = 4,
        Key = 5,
        Custom = 6,
    }
}
