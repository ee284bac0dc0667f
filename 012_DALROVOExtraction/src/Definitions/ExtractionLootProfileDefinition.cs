/*
 * Groups a loot profile's content tier, minimum generated drops per rarity, pity rule, reveal
 * times and loot region ids. The constructor sets only the two ids; RegionIds starts as an empty
 * list.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    [Serializable]
    public sealed class ExtractionLootProfileDefinition
    {
        public string LootProfileId;
        public string ContentTierId;
        public ExtractionRarityIntValues MinimumGeneratedDropsByRarity;
        public ExtractionLootPityDefinition Pity;
        public ExtractionRevealTimeDefinition RevealTimes;
        public List<string> RegionIds = new List<string>();

        public ExtractionLootProfileDefinition(string lootProfileId, string contentTierId)
        {
            LootProfileId = lootProfileId;
            ContentTierId = contentTierId;
        }
    }
}
