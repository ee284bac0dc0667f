/*
 * Serialized settings for SpeedModifier: per-weapon-state base speeds and whether the draw value
 * is added.
 */
using System;
using System.Collections.Generic;
using DALROVO.Projectiles;
using DALROVO.Weapons;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Projectiles
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    [Serializable]
    public class SpeedModifierData : ProjectileComponentData<SpeedModifier>
    {
        public override int GetOrder() => -1;
        
        [field: SerializeField] public bool                               Debug       { get; private set; }
        /// <summary>
        /// When set, the draw modifier's value is added directly to the speed result.
        /// </summary>
        [field: SerializeField] public bool                               useDrawVector { get; private set; }
        /// <summary>
        /// A state with no entry contributes no base speed.
        /// </summary>
        [field: SerializeField] public Dictionary<WeaponStateType, float> StateMods    { get; private set; } = new();
    }
}
