/*
 * Holds a loot profile's pity rule: the target rarity, the weight multiplier increment added per
 * miss, and the maximum multiplier. The constructor copies all three without checking them.
 */
using System;

namespace DALROVO.Extraction
{
    [Serializable]
    public sealed class ExtractionLootPityDefinition
    {
        public ExtractionItemRarity TargetRarity;
        public float WeightMultiplierIncrementPerMiss;
        public float MaximumWeightMultiplier;

        public ExtractionLootPityDefinition(ExtractionItemRarity targetRarity, float weightMultiplierIncrementPerMiss, float maximumWeightMultiplier)
        {
            TargetRarity = targetRarity;
            WeightMultiplierIncrementPerMiss = weightMultiplierIncrementPerMiss;
            MaximumWeightMultiplier = maximumWeightMultiplier;
        }
    }
}
