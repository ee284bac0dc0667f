/*
 * Serialized data for the stamina drain component, mapping each attack phase to a drain rate.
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
    public class StaminaUsageData : WeaponComponentData<StaminaUsageInfo>
    {
        public override Type GetDependencyType() => typeof(StaminaUsage);
    }

    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class StaminaUsageInfo : AttackData
    {
        /// <summary>
        /// Rate per second for each attack phase. HandleChangePhase reads it on phase entry, and a
        /// missing phase means no drain.
        /// </summary>
        [field: SerializeField]
        public Dictionary<AttackPhases, float> StaminaPerSec { get; private set; } = new Dictionary<AttackPhases, float>();
    }
}
