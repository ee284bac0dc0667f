/*
 * Serialized settings for WeaponModifier: a list of modifications, each pairing weapon IDs with a
 * list of StatModifier values for each WeaponStatType.
 */
using System;
using System.Collections.Generic;
using DALROVO.AbilitySystem;
using DALROVO.ModifierSystem;
using DALROVO.POBUtilities;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [Serializable]
    [AbilityComponentDoc(AbilityComponentDocCategory.Effect,
        "修改武器",
        "运行时调整武器属性，例如弹匣、装填量、蓄力、精准蓄力、execute 反击、弹反和格挡反击伤害系数等。",
        "适合武器强化、临时附魔、切换姿态后的武器补正。它作用于武器数据层，和 ChangeWeapon 的“换武器”不是一个概念。蓄力伤害系数通过 WeaponStatType.ChargeDamageVector 修改；精准蓄力使用 AccurateChargeDamageVector；闪避反击等 execute 攻击态使用 ExecuteDamageVector；成功弹反和格挡反击分别使用 ParryDamageVector、BlockDamageVector。")]
    [MovedFrom(true, sourceAssembly: "DALROVO.Runtime")]
    public class WeaponModifierData : EffectComponentData<WeaponModifier>
    {
        /// <summary>
        /// field: targets the auto-property's backing field so that it is serialized. Only this
        /// class and deserialization can assign it, and the initializer gives new instances an
        /// empty list.
        /// </summary>
        [field: SerializeField]
        public List<WeaponModification> WeaponModifications { get; private set; } = new List<WeaponModification>();
    }

    [Serializable]
    [MovedFrom(true, sourceAssembly: "DALROVO.Runtime")]
    public class WeaponModification
    {
        [field: SerializeField, SearchableString("GetWeaponIdOptions", typeof(WeaponIdSelection))]
        public List<string> WeaponIds { get; private set; } = new List<string>();

        /// <summary>
        /// Keyed by weapon stat. WeaponModifier passes the whole dictionary together with the ID
        /// set in one call.
        /// </summary>
        [field: SerializeField]
        public Dictionary<WeaponStatType, List<StatModifier>> Modifiers { get; private set; } = new();
    }
}
