using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// A point in a room that BattleManager registers and spawns from: it is kept only while
    /// CanSpawn holds, preloaded once on registration, and asked for an entity name per spawn.
    /// </summary>
    public interface IRoomSpawnPoint
    {
        Transform SpawnTransform { get; }
        bool CanSpawn { get; }
        void Preload();

        /// <summary>
        /// The entity to spawn here, or null/empty when there is none.
        /// </summary>
        string EntityName();

        /// <summary>
        /// An extra spawn beside origin (endless cycles); false when there is no spot or no entity.
        /// </summary>
        bool TryGetExtraSpawnEntityName(Vector3 origin, out Vector3 spawnPos, out string entityName);
    }
}
