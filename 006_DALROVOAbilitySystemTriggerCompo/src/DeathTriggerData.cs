/*
 * Serialized settings for DeathTrigger: OnlyTriggerWhenKillerIsSource limits firing to kills by
 * the owner's core, IncludeOwnedSummons widens that to the owner's summons, and
 * TriggerOnKillerCore fires on the killer instead of the dead Core.
 */
using System;
using System.Diagnostics;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using DALROVO.Summon;
using DALROVO.Utilities.Interfaces;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    [Serializable, MovedFrom(true, null, "DALROVO.Runtime")]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Trigger,
        "死亡触发",
        "在目标死亡时触发，可限制击杀者是否必须是 source。",
        "适合做击杀奖励、死亡爆炸、尸体生成或结算型效果。OnlyTriggerWhenKillerIsSource 开启后只响应 Ability 持有者击杀；再开启 IncludeOwnedSummons 时，持有者当前召唤物完成击杀也会触发，默认关闭以保持旧资产语义。")]
    public class DeathTriggerData : TriggerComponentData<DeathTrigger>
    {
        [field: SerializeField] public bool OnlyTriggerWhenKillerIsSource { get; private set; }
        [field: SerializeField] public bool TriggerOnKillerCore { get; private set; }
        /// <summary>
        /// Only matters while OnlyTriggerWhenKillerIsSource is on; it also moves the subscription
        /// into the dispatcher's global list.
        /// </summary>
        [field: SerializeField, Tooltip("OnlyTriggerWhenKillerIsSource 开启时，把 owner 当前召唤物击杀也视为 owner 击杀。默认关闭以保持旧资产语义。")]
        public bool IncludeOwnedSummons { get; private set; }
    }
}
