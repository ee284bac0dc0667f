namespace DALROVO.Extraction
{
    /// <summary>
    /// How pulling a lever ended.
    /// </summary>
    public enum ExtractionLeverActivationResult
    {
        Activated,
        AlreadyActivated,
        Failed,
    }
}
