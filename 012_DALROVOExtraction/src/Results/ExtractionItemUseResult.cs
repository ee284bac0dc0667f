namespace DALROVO.Extraction
{
    /// <summary>
    /// How using an item ended.
    /// </summary>
    public enum ExtractionItemUseResult
    {
        Used,
        Replay,
        NotUsable,
        PreconditionFail,
        CommitFailed,
    }
}
