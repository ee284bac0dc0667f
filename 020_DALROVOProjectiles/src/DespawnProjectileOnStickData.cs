/*
 * Holds the serialized countdown length that DespawnProjectileOnStick starts when its projectile
 * sticks.
 */
using UnityEngine.Scripting.APIUpdating;
using UnityEngine;

namespace DALROVO.Projectiles
{
    [System.Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class DespawnProjectileOnStickData : ProjectileComponentData<DespawnProjectileOnStick>
    {
        [field: SerializeField]
        public float DespawnTime { get; private set; }
    }
}
