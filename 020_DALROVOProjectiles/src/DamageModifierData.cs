/*
 * Serialized settings for DamageModifier: one damage entry per weapon state, plus the factor
 * applied to the draw value.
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
    public class DamageModifierData : ProjectileComponentData<DamageModifier>
    {
        public override int GetOrder() => -1;

        [field: SerializeField] public Dictionary<WeaponStateType, DALROVO.Utilities.DamageInfoMod> StateMods { get; private set; } = new();
        /// <summary>
        /// Multiplied by the draw modifier's value to give the draw power passed to SetMod.
        /// </summary>
        [field: SerializeField] public float DrawDamageVector                               { get; private set; } = 1f;
    }
}
