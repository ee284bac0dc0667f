using System;
using System.Collections.Generic;
using DALROVO.Utilities;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    /// <summary>
    /// 伤害行为数据，支持基础伤害、倍率、暴击、削韧、击退等完整配置
    /// </summary>
    [Serializable]
    [AbilityComponentDoc(AbilityComponentDocCategory.Effect,
        "造成伤害",
        "对目标或自身结算伤害，是战斗数值的核心效果。",
        "TargetDamageInfos 遵守 Effect Target；SelfDamageInfos 始终作用到 Ability 持有者。ResolveMode=Immediate 保持当前 Effect 执行时结算；PreviousDashSweep 要求本 Effect 排在 DashToTargetEffect 后面，并沿前置冲刺路径在接触目标时结算 SelfDamageInfos HitBox，同时把冲刺方向写入命中上下文。缺少前置 Dash 或有效 SelfDamageInfos HitBox 时不会静默回退为终点伤害。支持基础伤害、倍率、暴击、削韧、击退、吸血和反馈等完整配置。")]
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class DamageAbilityData : EffectComponentData<DamageAbility>, IDeathCascadeDamageEffectData
    {
        /// <summary>选择立即伤害，还是沿前置冲刺路径检测第一次接触。</summary>
        [field: SerializeField]
        [field: Tooltip("Immediate：当前 Effect 执行时结算；PreviousDashSweep：沿前置 DashToTargetEffect 路径接触结算，仅使用 SelfDamageInfos 的非零 HitBox。")]
        public DamageResolveMode ResolveMode { get; private set; } = DamageResolveMode.Immediate;

        /// <summary>Effect Target 的伤害信息</summary>
        [field: SerializeField]
        [field: Tooltip("遵守 Effect Target。")]
        public List<DamageInfo> TargetDamageInfos { get; private set; } = new List<DamageInfo>();

        /// <summary>始终作用于 Ability 持有者的伤害信息</summary>
        [field: SerializeField]
        [field: Tooltip("始终作用到 Ability 持有者。")]
        public List<DamageInfo> SelfDamageInfos { get; private set; } = new List<DamageInfo>();
    }
}
