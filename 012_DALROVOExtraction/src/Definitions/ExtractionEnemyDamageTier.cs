namespace DALROVO.Extraction
{
    /// <summary>
    /// Enemy damage scaling chosen in the base; Half and Hard take their multiplier from the config.
    /// </summary>
    public enum ExtractionEnemyDamageTier
    {
        Easy,
        Half,
        Hard,
    }
}
