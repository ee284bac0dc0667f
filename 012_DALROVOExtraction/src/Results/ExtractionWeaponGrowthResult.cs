namespace DALROVO.Extraction
{
    /// <summary>
    /// How a weapon enhancement, forge or affix change ended.
    /// </summary>
    public enum ExtractionWeaponGrowthResult
    {
        Success,
        InvalidRequest,
        MaterialsInsufficient,
        AffixReplaceConfirmationRequired,
        ProfileSaveFailed,
    }
}
