/*
 * Serialized clash settings for DestroyOtherProjectile. They cover an optional sound, an optional
 * particle prefab spawned at the destroying projectile's position, and per-weapon-state level
 * bonuses. Only the first entry matching the current state applies.
 */
using System.Collections.Generic;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine;
using DALROVO.AssetsSystem;
using DALROVO.ModifierSystem;
using DALROVO.Weapons;
using Quaternion = System.Numerics.Quaternion;
using Object = UnityEngine.Object;

namespace DALROVO.Projectiles
{
    [System.Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class DestroyOtherProjectileData : ProjectileComponentData<DestroyOtherProjectile>
    {
        [field: SerializeField] public AudioClip DestroyAudio { get; private set; }
        [field: SerializeField] public GameObject DestroyParticle { get; private set; }
        [field: SerializeField] public List<WeaponStateLevel> EnableStates { get; private set; } = new List<WeaponStateLevel>();
    }
}
