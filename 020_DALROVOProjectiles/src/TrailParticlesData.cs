/*
 * Holds the serialized trail settings: the prefab, whether disable parks the trail under the pool
 * instead of returning it, and a depth jitter range, e.g. RandomZ .2 gives -.2 to .2.
 */
using System;
using UnityEngine;

namespace DALROVO.Projectiles
{
    [Serializable]
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class TrailParticlesData : ProjectileComponentData<TrailParticles>
    {
        [field: SerializeField] public GameObject TrailPrefab { get; private set; }
        [field: SerializeField] public bool SetParentToPool { get; private set; }
        [field: SerializeField, Tooltip("random from - to + value")] public float RandomZ { get; private set; }
    }
}
