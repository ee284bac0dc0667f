/*
 * Marks a scene position for loot spawning and exposes its authored id plus its own transform as
 * the spawn location.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Extraction
{
    [MovedFrom(true, null, "POB.Runtime")]
    public class ExtractionLootSpawnPointActor : MonoBehaviour
    {
        [SerializeField] private string spawnPointId;

        public string SpawnPointId => spawnPointId;
        public Transform SpawnTransform => transform;
    }
}
