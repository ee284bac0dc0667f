namespace DALROVO.Extraction
{
    /// <summary>
    /// An entry of a raid container: hidden until searched, revealed, extractable, then acquired
    /// or extracted by the player.
    /// </summary>
    public enum ExtractionContainerLootEntryState
    {
        Hidden,
        Revealed,
        Extractable,
        Acquired,
        Extracted,
    }
}
