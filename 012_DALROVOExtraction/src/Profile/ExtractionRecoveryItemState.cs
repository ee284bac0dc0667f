namespace DALROVO.Extraction
{
    /// <summary>
    /// Where a lost item stands: lost with the run, lying on a corpse, or recovered.
    /// </summary>
    public enum ExtractionRecoveryItemState
    {
        Lost,
        OnCorpse,
        Recovered,
    }
}
