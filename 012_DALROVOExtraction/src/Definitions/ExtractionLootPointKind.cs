namespace DALROVO.Extraction
{
    /// <summary>
    /// Which kind of spawn point a container spawn may use.
    /// </summary>
    public enum ExtractionLootPointKind
    {
        Any,
    }
}
