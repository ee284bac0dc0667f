/*
 * Holds the serialized sticking settings: layers accepted in addition to the platform layer, an
 * optional hit sound, and the random tilt spread in degrees (default 10, with 0 treated as 5).
 */
using System;
using UnityEngine;

namespace DALROVO.Projectiles
{
    [Serializable]
    [UnityEngine.Scripting.APIUpdating.MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class StickInEnvironmentData : ProjectileComponentData<StickInEnvironment>
    {
        [field: SerializeField] public LayerMask LayerMask { get; private set; }
        [field: SerializeField] public AudioClip HitSound { get; private set; }
        [field: SerializeField] public float randomRot { get; private set; } = 10;
    }
}
