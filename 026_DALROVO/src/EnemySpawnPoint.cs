/*
 * Lets a room spawn point pick one entity name from a weighted list using the entity RNG, limited
 * to a room-count window from StartTurn to EndTurn. Preload loads every listed entity only while
 * that window is open. The extra-spawn helpers hand position finding to RoomSpawnPointUtility and
 * then pick a name the same way EntityName does.
 */
using System.Collections.Generic;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;


namespace DALROVO {
[System.Serializable]
[MovedFrom(true, null, "POB.Runtime")]
public class EntityNameAndWeight
{
    [SearchableString("GetAllEntityNames")]
    public string Name;
    /// <summary>
    /// Relative weight that EntityName passes as the selector to RandomHelper.SelectRandom; it does
    /// nothing on its own.
    /// </summary>
    [field: SerializeField] public float Weight { get; private set; }

    public EntityNameAndWeight(string name, float weight)
    {
        Name = name;
        Weight = weight;
    }
}

[MovedFrom(true, null, "POB.Runtime")]
public class EnemySpawnPoint : MonoBehaviour, IRoomSpawnPoint
{
    [field: SerializeField] public List<EntityNameAndWeight> EntitiesToSpawn  { get; private set;} = new();
    [SerializeField] private string spawnPointId;
    /// <summary>
    /// Hidden from the inspector and defaulting to 1; it is only read through
    /// ExtractionSpawnProbability.
    /// </summary>
    [SerializeField, HideInInspector] private float extractionSpawnProbability = 1f;
    public int StartTurn;
    public int EndTurn = 100;
    public Transform SpawnTransform => transform;
    public string SpawnPointId => spawnPointId;
    public float ExtractionSpawnProbability => extractionSpawnProbability;

    public string EntityName()
    {
        // A null or empty list gives null rather than throwing, and TryGetExtraSpawnEntityName
        // treats that as failure.
        if (EntitiesToSpawn == null || EntitiesToSpawn.Count <= 0) return null;

        var name = RandomHelper.SelectRandom(EntitiesToSpawn, w => w.Weight, RngUtility.EntityRng).Name;
        return name;
    }

    public bool CanSpawn => SpawnWindowUtility.IsInRoomCountWindow(StartTurn, EndTurn);

    public void Preload()
    {
        // Outside the spawn window nothing is preloaded, so assets for entities that cannot spawn
        // this room are not loaded.
        if (!CanSpawn || EntitiesToSpawn == null) return;

        foreach (var ent in EntitiesToSpawn)
        {
            EntityUtility.PreloadEntities(ent.Name);
        }
    }

    public static Vector3 FindSafeOffset(Vector3 origin, float offset, int maxAttempts = 8)
    {
        return RoomSpawnPointUtility.FindSafeOffset(origin, offset, maxAttempts);
    }

    public static bool TryGetExtraSpawn(Vector3 origin, out Vector3 spawnPos)
    {
        return RoomSpawnPointUtility.TryGetExtraSpawn(origin, out spawnPos);
    }

    /// <summary>
    /// Returns false either when no extra position is found, leaving entityName null, or when a
    /// position is found but no usable name is picked; spawnPos is still filled in by
    /// TryGetExtraSpawn in both cases.
    /// </summary>
    public bool TryGetExtraSpawnEntityName(Vector3 origin, out Vector3 spawnPos, out string entityName)
    {
        entityName = null;
        if (!TryGetExtraSpawn(origin, out spawnPos))
            return false;

        entityName = EntityName();
        return !string.IsNullOrEmpty(entityName);
    }
}
}
