using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Scene marker that exposes a transform usable as an extraction corpse spawn-point.
    /// The actor performs no logic of its own.
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ExtractionCorpseSpawnPointActor : MonoBehaviour
    {
        /// <summary>
        /// Returns the marker's own transform, so moving the marker moves the spawn point.
        /// </summary>
        public Transform SpawnTransform => transform;
    }
}
