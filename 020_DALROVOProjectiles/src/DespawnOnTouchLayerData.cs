using UnityEngine.Scripting.APIUpdating;
using UnityEngine;

namespace DALROVO.Projectiles
{
    [System.Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class DespawnOnTouchLayerData : ProjectileComponentData<DespawnOnTouchLayer>
    {
        [field: SerializeField] public AudioClip DespawnAudioClip { get; private set; }
        /// <summary>
        /// Added to the platform layer, so an empty mask still despawns on platforms.
        /// </summary>
        [field: SerializeField] public LayerMask Layer { get; private set; }
        [field: SerializeField] public bool HitSpawnerSelf { get; private set; }
    }
}
