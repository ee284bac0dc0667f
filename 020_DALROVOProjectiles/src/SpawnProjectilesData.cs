/*
 * Trigger switches and spawn lists for SpawnProjectiles; each trigger spawns only its own list,
 * and only when its switch is on.
 */
using System;
using System.Collections.Generic;
using DALROVO.Weapons;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    [Serializable, MovedFrom(true, null, "DALROVO.Runtime")]
    public class SpawnProjectilesData : ProjectileComponentData<SpawnProjectiles>
    {
        [field: SerializeField] public bool OnDisable { get; private set; }
        [field: SerializeField] public bool OnDamage { get; private set; }
        [field: SerializeField] public bool OnTime { get; private set; }
        /// <summary>
        /// The timer period, passed to the timer's Start together with Loop; it is used only when
        /// OnTime is set.
        /// </summary>
        [field: SerializeField] public float SpawnTime { get; private set; }
        [field: SerializeField] public bool Loop { get; private set; }
        [field: SerializeField] public List<ProjectileSpawnInfo> OnDisableData { get; private set; } = new List<ProjectileSpawnInfo>();
        [field: SerializeField] public List<ProjectileSpawnInfo> OnDamageData { get; private set; } = new List<ProjectileSpawnInfo>();
        [field: SerializeField] public List<ProjectileSpawnInfo> OnTimeData { get; private set; } = new List<ProjectileSpawnInfo>();
    }
}
