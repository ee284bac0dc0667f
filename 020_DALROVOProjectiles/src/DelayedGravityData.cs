/*
 * Serialized settings for the DelayedGravity projectile component: a gravity strength of 4 by
 * default, plus distance and time delays that both default to -1.
 */
using UnityEngine.Scripting.APIUpdating;
using DALROVO.CoreSystem;
using DALROVO.ModifierSystem;
using DALROVO.Utilities;
using UnityEngine;
using Debug = UnityEngine.Debug;
using Random = UnityEngine.Random;

namespace DALROVO.Projectiles
{
    [System.Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class DelayedGravityData : ProjectileComponentData<DelayedGravity>
    {
        public float Gravity = 4f;

        public float DistanceDelay = -1f;

        public float TimeDelay = -1f;
    }
}
