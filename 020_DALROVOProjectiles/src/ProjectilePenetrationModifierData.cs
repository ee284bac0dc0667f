/*
 * Serialized settings for ProjectilePenetrationModifier: the base penetration count and
 * per-weapon-state bonuses.
 */
using System;
using System.Collections.Generic;
using DALROVO.Weapons;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    [Serializable]
    public class ProjectilePenetrationModifierData : ProjectileComponentData<ProjectilePenetrationModifier>
    {
        public override int GetOrder() => -1;
        
        [field: SerializeField] public int                         BaseAmount { get; private set; }
        /// <summary>
        /// Added to the stat-derived count when the current weapon state has an entry.
        /// </summary>
        [field: SerializeField] public Dictionary<WeaponStateType, int> Mods       { get; private set; } = new();
    }
}
