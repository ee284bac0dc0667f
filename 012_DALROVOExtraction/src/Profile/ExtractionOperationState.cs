namespace DALROVO.Extraction
{
    /// <summary>
    /// How far a journaled operation got: prepared, its domain change committed, its presentation
    /// completed, or compensated.
    /// </summary>
    public enum ExtractionOperationState
    {
        Prepared,
        Committed,
        Completed,
        RolledBack,
    }
}
