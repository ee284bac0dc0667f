/*
 * Holds the two serialized feedback settings used by AbilityFeedBacks, which
 * CombatFeedbackPrewarmer also scans to pre-fill pools. Target feedback plays on whatever Core the
 * effect target resolves to. Source feedback always plays on the ability holder, even when the
 * target does not resolve.
 */
using System;
using DALROVO.AbilitySystem;
using DALROVO.Utilities;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [Serializable]
    [AbilityComponentDoc(
        category: AbilityComponentDocCategory.Presentation,
        displayName: "播放反馈",
        summary: "给目标或来源播放粒子、音效、镜头反馈。",
        detail: "TargetFeedBacksInfo 遵守 Effect Target；SourceFeedBacksInfo 始终使用 Ability 持有者。它是纯表现层效果，不负责数值结算。FeedBacksInfo.IgnoreVFXIntensity 可让关键 FB 按完整 VFX 强度播放，并在玩家 VFX 为 0 时绕过卡牌/技能粒子关闭逻辑。ParticleInfo.IgnoreOwnerFlip（需 AsChild）让粒子在触发动作结束、取消或被打断后保持世界变换重挂实体 Root：残留粒子继续跟随位移但不再继承转身翻转。")]
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class AbilityFeedBacksData : EffectComponentData<AbilityFeedBacks>
    {
        [field: SerializeField, Tooltip("遵守 Effect Target。")]
        public FeedBacksInfo TargetFeedBacksInfo { get; private set; }

        [field: SerializeField, Tooltip("始终使用 Ability 持有者。")]
        public FeedBacksInfo SourceFeedBacksInfo { get; private set; }
    }
}
