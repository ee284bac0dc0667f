namespace DALROVO.Extraction
{
    /// <summary>
    /// What a lever effect changes.
    /// </summary>
    public enum ExtractionLeverEffectType
    {
        AdjustRaidDuration,
        AdjustExtractionDuration,
        AdjustHazard,
        ActivateLootBonus,
        SetFlag,
    }
}
