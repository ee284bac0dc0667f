namespace DALROVO.Extraction
{
    /// <summary>
    /// A base facility; config files name it by the enum name.
    /// </summary>
    public enum ExtractionFacilityType
    {
        Storage,
        Merchant,
        Craft,
        Medical,

        // Other spellings of one facility: the merchant's hall, the crafting bench or workshop,
        // and the clinic.
        MerchantHall = Merchant,
        CraftingBench = Craft,
        Workshop = Craft,
        Clinic = Medical,
    }
}
