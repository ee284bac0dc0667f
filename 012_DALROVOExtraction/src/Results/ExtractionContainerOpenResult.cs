namespace DALROVO.Extraction
{
    /// <summary>
    /// How opening a raid container ended.
    /// </summary>
    public enum ExtractionContainerOpenResult
    {
        FirstOpened,
        AlreadyOpened,
        Deferred,
        Failed,
    }
}
