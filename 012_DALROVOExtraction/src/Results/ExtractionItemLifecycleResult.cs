namespace DALROVO.Extraction
{
    /// <summary>
    /// How a drop, pickup, move, destroy or task submission of an item ended.
    /// </summary>
    public enum ExtractionItemLifecycleResult
    {
        Committed,
        ConfirmationRequired,
        PreconditionFail,
        CommitFailed,
        Failed,
    }
}
