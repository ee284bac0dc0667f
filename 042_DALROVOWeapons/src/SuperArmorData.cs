/*
 * Serialized data for the super armor component, pairing it with per-attack maps from attack phase
 * to SuperArmorInfo.
 */
namespace DALROVO.Weapons
{
    using System;
    using System.Collections.Generic;
    using DALROVO.Utilities;
    using UnityEngine;
    using UnityEngine.Scripting.APIUpdating;

    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class SuperArmorData : WeaponComponentData<WeaponSuperArmor>
    {
        public override Type GetDependencyType() => typeof(SuperArmor);
    }

    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class WeaponSuperArmor : AttackData
    {
        /// <summary>
        /// Phases absent from this map clear both super armor and dodge when they are entered.
        /// </summary>
        [field: SerializeField]
        public Dictionary<AttackPhases, SuperArmorInfo> PhaseSuperArmor { get; private set; } = new Dictionary<AttackPhases, SuperArmorInfo>();
    }
}
