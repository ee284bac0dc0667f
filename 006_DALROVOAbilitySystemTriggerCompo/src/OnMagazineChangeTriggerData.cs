/*
 * Serialized settings for the magazine trigger: the direction mode, the decrease count, the
 * minimum magazine, and the weapon ids.
 */
using System;
using System.Collections.Generic;
using DALROVO.Weapons;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using DALROVO.AbilitySystem;
using DALROVO.POBUtilities;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    [Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Trigger,
        "弹匣变化",
        "弹匣数量变化时触发，适合换弹联动和空仓奖励。",
        "当指定武器的当前弹匣数发生增减并满足阈值时触发。常用于换弹回血、装填增伤、打空弹匣后的特殊攻击或副武器联动。")]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class OnMagazineChangeTriggerData : TriggerComponentData<OnMagazineChangeTrigger>
    {
        /// <summary>
        /// True reacts only to increase events; false reacts only to decreases.
        /// </summary>
        [field: SerializeField] public bool Increase { get; private set; }
        /// <summary>
        /// Read only in decrease mode, as the number of decreases per firing.
        /// </summary>
        [field: SerializeField] public int TriggerThreshold { get; private set; }
        /// <summary>
        /// Events whose current magazine count is below this value are ignored; zero turns the
        /// check off.
        /// </summary>
        [field: SerializeField] public int MinCurrentMagazine { get; private set; }
        /// <summary>
        /// Matching, including how an empty list is treated, is decided by
        /// WeaponIdSelection.Matches.
        /// </summary>
        [field: SerializeField, SearchableString(nameof(WeaponIdSelection.GetWeaponIdOptions), typeof(WeaponIdSelection))]
        public List<string> TriggerWeaponIds { get; private set; } = new List<string>();
    }
}
