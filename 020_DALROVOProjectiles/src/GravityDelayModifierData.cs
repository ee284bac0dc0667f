/*
 * Serialized settings for GravityDelayModifier: the fallback base delay and a per-weapon-state
 * list of base values.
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
    public class GravityDelayModifierData : ProjectileComponentData<GravityDelayModifier>
    {
        public override int GetOrder() => -1;

        [field: SerializeField] public float                 MinDelayDist { get; private set; } = 2f;
        /// <summary>
        /// Scanned in order, and only the first entry matching the current weapon state is used.
        /// </summary>
        [field: SerializeField] public List<WeaponStateVector> StateVectors          { get; private set; } = new();
    }
}
