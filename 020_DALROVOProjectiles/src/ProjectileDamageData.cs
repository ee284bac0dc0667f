/*
 * Serialized settings read by ProjectileDamage: the damage slots, whether hits repeat without
 * being recorded, shared cooldown options, and whether each detection ends the projectile.
 */
using System.Collections.Generic;
using DALROVO.Utilities;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    [System.Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ProjectileDamageData : ProjectileComponentData<ProjectileDamage>
    {
        [field: SerializeField] public bool DespawnAfterHits { get; private set; }

        [field: SerializeField] public bool Continues { get; private set; }

        [field: SerializeField]
        public bool ShareContinuousDamageCooldown { get; private set; } = true;

        /// <summary>
        /// Zero means no explicit value, so the cooldown falls back to the hitbox check duration or
        /// the projectile fixed step.
        /// </summary>
        [field: SerializeField]
        [field: Min(0f)]
        public float SharedContinuousCooldown { get; private set; }

        [field: SerializeField] public List<DamageInfo> DamageInfos { get; private set; } = new();
    }
}
