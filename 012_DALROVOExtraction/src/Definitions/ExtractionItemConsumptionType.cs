namespace DALROVO.Extraction
{
    /// <summary>
    /// What using an item costs it.
    /// </summary>
    public enum ExtractionItemConsumptionType
    {
        None,
        DeductsDurability,
    }
}
