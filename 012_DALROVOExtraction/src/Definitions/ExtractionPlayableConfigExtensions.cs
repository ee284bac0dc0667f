namespace DALROVO.Extraction
{
    /// <summary>
    /// The ref form of the raid effect lookup, for callers that keep the previous effect when an
    /// id is unknown. C# allows no ref and out overloads side by side, so it lives here.
    /// </summary>
    public static class ExtractionPlayableConfigExtensions
    {
        public static bool TryGetRaidEffect(this ExtractionPlayableConfig config, string effectId, ref ExtractionRaidEffectDefinition effect)
        {
            if (config == null || !config.TryGetRaidEffect(effectId, out ExtractionRaidEffectDefinition found))
            {
                return false;
            }

            effect = found;
            return true;
        }
    }
}
