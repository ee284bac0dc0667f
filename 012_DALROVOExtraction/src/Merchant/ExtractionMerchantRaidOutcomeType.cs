namespace DALROVO.Extraction
{
    /// <summary>
    /// How a settled raid ended, as reported to the merchant.
    /// </summary>
    public enum ExtractionMerchantRaidOutcomeType
    {
        SettledSuccess,
        ExplicitFailure,
    }
}
