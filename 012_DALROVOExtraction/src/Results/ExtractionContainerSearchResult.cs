namespace DALROVO.Extraction
{
    /// <summary>
    /// How a container search step ended: still searching, every entry revealed, paused, or refused.
    /// </summary>
    public enum ExtractionContainerSearchResult
    {
        Searching,
        Completed,
        Paused,
        Failed,
    }
}
