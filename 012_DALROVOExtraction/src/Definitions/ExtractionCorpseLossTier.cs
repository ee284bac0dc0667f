namespace DALROVO.Extraction
{
    /// <summary>
    /// How much of the carried loot a death leaves on the corpse.
    /// </summary>
    public enum ExtractionCorpseLossTier
    {
        Lenient,
        Hardcore,
    }
}
