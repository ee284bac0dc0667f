/*
 * Names a content tier and its per-rarity weight multipliers. The constructor stores both values
 * as given.
 */
using System;

namespace DALROVO.Extraction
{
    [Serializable]
    public sealed class ExtractionContentTierDefinition
    {
        public string ContentTierId;
        public ExtractionRarityFloatValues RarityWeightMultipliers;

        public ExtractionContentTierDefinition(string contentTierId, ExtractionRarityFloatValues rarityWeightMultipliers)
        {
            ContentTierId = contentTierId;
            RarityWeightMultipliers = rarityWeightMultipliers;
        }
    }
}
