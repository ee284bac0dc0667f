/*
 * Configuration for OndamageTrigger: an on/off switch and a damage-type table for each of three
 * roles, plus filters on who dealt the damage and whether it was effective. Each table maps a
 * DamageType to the critical and hit-count requirements for that type.
 */
using System;
using System.Collections.Generic;
using DALROVO.Utilities.Interfaces;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using DALROVO.CoreSystem;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    
    /// <summary>
    /// Per-type condition. RequiredCritical drops non-critical hits, and RequiredDamageTimes is
    /// passed to IncrementCounter in OndamageTrigger. The inspector keeps the count at 0 or more.
    /// </summary>
    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public struct DamageTriggerInfo
    {
        [field : SerializeField] public bool RequiredCritical { get; private set;}
        [field : SerializeField, Min(0)] public int RequiredDamageTimes { get; private set;}
        
    }
    
    [System.Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Trigger,
        "伤害事件",
        "监听伤害事件，可分别按 target、self、source 触发，是最常用的战斗联动入口。",
        "OndamageTrigger 能区分谁受伤、谁是能力持有者、谁是伤害来源，并按伤害类型、暴击、命中次数等条件过滤。EnableTarget 在能力持有者造成伤害时触发，Effect 目标为受伤者；IncludeOwnedSummons 开启后，owner 当前召唤物造成伤害也会按 owner 的 TargetTrigger 触发；OwnedSummonsOnly 可进一步排除 owner 本人的伤害，RequireEffectiveDamage 可排除治疗、零伤害和格挡。EnableSelf 在能力持有者自己受伤时触发；EnableSource 在能力持有者自己受伤且伤害来源不是自己时触发，Effect 目标为伤害来源。适合做命中追加、受击反制、召唤物命中回复、持续伤害联动和击中特效。"
    )]
    public class OndamageTriggerData : TriggerComponentData<OndamageTrigger>
    {
        [field : SerializeField] public bool EnableTarget { get; private set;}
        [field : SerializeField, Tooltip("启用后，owner 召唤物造成伤害也会按 owner 的 TargetTrigger 触发。")] public bool IncludeOwnedSummons { get; private set;}
        /// <summary>
        /// Checked only for the owner's own damage. Without IncludeOwnedSummons, it blocks every
        /// target-role hit.
        /// </summary>
        [field : SerializeField, Tooltip("仅允许 owner 当前召唤物的伤害；需同时启用 IncludeOwnedSummons。默认关闭以保持旧资产语义。")] public bool OwnedSummonsOnly { get; private set;}
        [field : SerializeField, Tooltip("只接受非治疗、正伤害且未被格挡的 DamageData。默认关闭以保持旧资产语义。")] public bool RequireEffectiveDamage { get; private set;}
        /// <summary>
        /// Used when the owner, or with IncludeOwnedSummons one of its summons, deals the damage;
        /// the effect target is the damaged core. An empty table triggers on every such hit.
        /// </summary>
        [field : SerializeField] public Dictionary<DamageType, DamageTriggerInfo> TargetTrigger { get; private set;} = new();
        [field : SerializeField] public bool EnableSelf { get; private set;}
        /// <summary>
        /// Used when the owner is the damaged core. It takes precedence over both other tables.
        /// </summary>
        [field : SerializeField] public Dictionary<DamageType, DamageTriggerInfo> SelfTrigger { get; private set;} = new();
        [field : SerializeField] public bool EnableSource { get; private set;}
        /// <summary>
        /// Used when the owner is hurt by another, non-null core and EnableSelf is off. The effect
        /// target is the damage source.
        /// </summary>
        [field : SerializeField] public Dictionary<DamageType, DamageTriggerInfo> SourceTrigger { get; private set;} = new();

    }
}
