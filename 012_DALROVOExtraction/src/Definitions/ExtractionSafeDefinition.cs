/*
 * Lootable safe on a map, naming its loot table and an optional key item.
 */
using System;

namespace DALROVO.Extraction
{
    [Serializable]
    public sealed class ExtractionSafeDefinition
    {
        public string SafeId;
        public string MapId;
        public string LootTableId;
        public string RequiredKeyItemDefinitionId;

        public ExtractionSafeDefinition(string safeId, string mapId, string lootTableId, string requiredKeyItemDefinitionId)
        {
            SafeId = safeId;
            MapId = mapId;
            LootTableId = lootTableId;
            RequiredKeyItemDefinitionId = requiredKeyItemDefinitionId;
        }

        /// <summary>
        /// A null or empty key id means no key is needed. A whitespace-only id still counts as a
        /// key here, while IsValid rejects whitespace ids.
        /// </summary>
        public bool RequiresKey => !string.IsNullOrEmpty(RequiredKeyItemDefinitionId);

        public bool IsValid =>
            !string.IsNullOrWhiteSpace(SafeId) && !string.IsNullOrWhiteSpace(MapId) && !string.IsNullOrWhiteSpace(LootTableId);
    }
}
