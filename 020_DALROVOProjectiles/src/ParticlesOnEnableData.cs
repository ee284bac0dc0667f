/*
 * Serialized settings for ParticlesOnEnable, holding the particle feedback it spawns when the
 * projectile enables.
 */
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    [System.Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ParticlesOnEnableData : ProjectileComponentData<ParticlesOnEnable>
    {
        [field: SerializeField] public FeedBacksInfo Particles { get; private set; }
    }
}
