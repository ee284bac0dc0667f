/*
 * Per-rarity base reveal times in seconds, held through one ExtractionRarityFloatValues reference
 * that may be null.
 */
using System;

namespace DALROVO.Extraction
{
    [Serializable]
    public sealed class ExtractionRevealTimeDefinition
    {
        public ExtractionRarityFloatValues BaseRevealSeconds;

        public ExtractionRevealTimeDefinition(ExtractionRarityFloatValues baseRevealSeconds)
        {
            BaseRevealSeconds = baseRevealSeconds;
        }
    }
}
