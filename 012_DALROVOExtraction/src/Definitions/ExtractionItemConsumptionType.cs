namespace DALROVO.Extraction
{
    /// <summary>
    /// What using an item costs it: nothing, one of the stack, or durability.
    /// </summary>
    public enum ExtractionItemConsumptionType
    {
        None,
        ConsumesItem,
        DeductsDurability,
    }
}
