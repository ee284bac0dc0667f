/*
 * Serialized configuration for the charge hitbox component, pairing it with per-attack data that
 * maps charge levels to hitbox rectangles.
 */
namespace DALROVO.Weapons
{
    using System;
    using System.Collections.Generic;
    using Sirenix.Serialization;
    using UnityEngine;
    using UnityEngine.Scripting.APIUpdating;

    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ChargeHitboxScaleModifierData : WeaponComponentData<ChargeHitboxScaleStruct>
    {
        public override Type GetDependencyType() => typeof(ChargeHitboxScaleModifier);
    }

    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ChargeHitboxScaleStruct : AttackData
    {
        /// <summary>
        /// Keys are matched against the charge modifier's ModifierValue, and the Rect found for
        /// that key is returned as the scaled hitbox.
        /// </summary>
        [field: SerializeField]
        public Dictionary<int, Rect> ModHitbox { get; private set; } = new Dictionary<int, Rect>();
    }
}
