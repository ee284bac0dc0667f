namespace DALROVO.Extraction
{
    /// <summary>
    /// How a container search step ended.
    /// </summary>
    public enum ExtractionContainerSearchResult
    {
        Completed,
        Paused,
        Failed,
    }
}
