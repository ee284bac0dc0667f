/*
 * Replays the owner's last weapon attack as a shadow through ShadowAttackReplayService, using the
 * configured settings. It refuses to run when the current ability context was itself caused by a
 * shadow replay, which stops a replay from triggering further replays. The target defaults to
 * Self.
 */
using System;
using DALROVO.CoreSystem;
using Sirenix.OdinInspector;
using DALROVO.Weapons;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [MovedFrom(true, null, "POB.Runtime")]
    public class ReplayLastWeaponAttackEffect : EffectComponent<ReplayLastWeaponAttackEffectData>
    {
        public override void ExecuteEffect(Core target)
        {
            // This check comes before target resolution, so a replay-sourced trigger exits even
            // when the target is valid.
            if (ShadowAttackReplayService.IsShadowReplaySource(AbilityHandler.CurrentContext.Source))
            {
                return;
            }

            if (!TryResolveTarget(target, out var targetCore))
            {
                return;
            }

            // The Try call's result is ignored, so a replay that cannot happen simply does
            // nothing.
            ShadowAttackReplayService.TryReplay(targetCore, data.Settings);
        }
    }

    [Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Gameplay,
        "影子复刻上一击",
        "生成一个影子复刻当前武器动作点，可按倍率追加直接命中或投射物伤害。",
        "ReplayLastWeaponAttackEffect 是 TCE 配置入口，适合配合 WeaponActionTrigger 和 CooldownCondition 做“下一次攻击额外攻击一次”。UseOriginalFacing=true 时完整序列会继承原攻击朝向；直接近战命中若来源 HitboxData.Continues=true，会在原动作点到 OnFinishAttackAction 的窗口内持续判定，并按 Collider2D 去重。实际复刻由武器运行时的 ShadowAttackReplayService 和 ShadowAttackActor 完成，默认不消耗弹药、不推进连段，并阻止同类影子复刻递归。")]
    [MovedFrom(true, null, "POB.Runtime")]
    public class ReplayLastWeaponAttackEffectData : EffectComponentData<ReplayLastWeaponAttackEffect>
    {
        [field: SerializeField]
        public ShadowAttackReplaySettings Settings { get; private set; } = ShadowAttackReplaySettings.Default;

        public ReplayLastWeaponAttackEffectData()
        {
            // Self makes the effect replay the ability holder's attack unless the configuration
            // changes the target.
            Target = BaseTargetMode.Self;
        }
    }
}
