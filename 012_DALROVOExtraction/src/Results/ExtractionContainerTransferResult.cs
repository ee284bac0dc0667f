namespace DALROVO.Extraction
{
    /// <summary>
    /// How taking an item out of a container ended.
    /// </summary>
    public enum ExtractionContainerTransferResult
    {
        Succeeded,
        Deferred,
        CommitFailed,
        Failed,
    }
}
