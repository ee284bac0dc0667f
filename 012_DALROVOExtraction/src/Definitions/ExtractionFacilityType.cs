namespace DALROVO.Extraction
{
    /// <summary>
    /// A base facility; config files name it by the enum name.
    /// </summary>
    public enum ExtractionFacilityType
    {
        Storage,
        Merchant,
        MerchantHall,
        Craft,
        CraftingBench,
        Workshop,
        Medical,
        Clinic,
    }
}
