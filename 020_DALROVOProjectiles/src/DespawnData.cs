/*
 * Serialized base limits for DespawnOnTimeOrDist, which registers them as the starting values of
 * its despawn-distance and despawn-time stats.
 */
using UnityEngine.Scripting.APIUpdating;
using DALROVO.AssetsSystem;
using DALROVO.ModifierSystem;
using DALROVO.Utilities;
using DALROVO.Weapons;
using UnityEngine;

namespace DALROVO.Projectiles
{
    [System.Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class DespawnData : ProjectileComponentData<DespawnOnTimeOrDist>
    {
        [field: SerializeField]
        public float DistanceDelay { get; private set; }
        [field: SerializeField]
        public float DespawnTime { get; private set; }
    }
}
