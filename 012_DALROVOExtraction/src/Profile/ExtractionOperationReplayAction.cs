namespace DALROVO.Extraction
{
    /// <summary>
    /// What to do with an operation id seen again: run it, finish only its presentation, or
    /// report its final state.
    /// </summary>
    public enum ExtractionOperationReplayAction
    {
        Execute,
        ResumePresentation,
        ReturnTerminal,
    }
}
