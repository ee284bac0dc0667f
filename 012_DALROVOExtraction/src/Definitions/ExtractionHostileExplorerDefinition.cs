/*
 * Describes a hostile explorer encounter: the map and spawn point, the actor key, its loot table,
 * and boss and difficulty data.
 */
using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// A hostile explorer that may appear on a map from MinThreatLevel on, picked by Weight.
    /// </summary>
    [Serializable]
    public sealed class ExtractionHostileExplorerDefinition
    {
        public string EncounterId;
        public string MapId;
        public string ActorKey;
        public string LootTableId;
        public int MinThreatLevel;
        public int Weight;
        public string SpawnPointId;
        public int DifficultyLevel;
        public bool IsBoss;
        /// <summary>
        /// Defaults to 1, the only field here with a non-zero default. The constructor leaves this,
        /// SpawnPointId, DifficultyLevel and IsBoss for the caller to set.
        /// </summary>
        public float SpawnProbability = 1f;

        public ExtractionHostileExplorerDefinition(string encounterId, string mapId, string actorKey, string lootTableId, int minThreatLevel, int weight)
        {
            EncounterId = encounterId;
            MapId = mapId;
            ActorKey = actorKey;
            LootTableId = lootTableId;
            MinThreatLevel = minThreatLevel;
            Weight = weight;
        }
    }
}
