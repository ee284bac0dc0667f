/*
 * Describes a loot region by its id, its per-rarity weight multipliers, and the container type ids
 * and container spawn ids it allows. Both id lists start empty.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    [Serializable]
    public sealed class ExtractionLootRegionDefinition
    {
        public string RegionId;
        public ExtractionRarityFloatValues RarityWeightMultipliers;
        public List<string> AllowedContainerTypeIds = new List<string>();
        public List<string> ContainerSpawnIds = new List<string>();

        public ExtractionLootRegionDefinition(string regionId, ExtractionRarityFloatValues rarityWeightMultipliers)
        {
            RegionId = regionId;
            RarityWeightMultipliers = rarityWeightMultipliers;
        }
    }
}
