/*
 * Builds an AbilityActionRequest from the owner, the resolved target, the configured action and
 * this ability, then sends it to the target as a function event. The target's handler decides
 * whether to accept it. When WarnWhenRejected is enabled, the returned result is checked to tell
 * an unhandled request apart from a rejected one.
 */
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [MovedFrom(true, null, "POB.Runtime")]
    public class RequestAbilityActionEffect : EffectComponent<RequestAbilityActionEffectData>
    {
        public override void ExecuteEffect(Core target)
        {
            // Both the target and the action are checked before the request is built; each missing
            // piece logs a warning and stops.
            var resolvedTarget = ResolveTarget(target);
            if (!resolvedTarget)
            {
                Debug.LogWarning("[RequestAbilityActionEffect] 无法解析目标 Core。");
                return;
            }

            if (!data.Action)
            {
                Debug.LogWarning("[RequestAbilityActionEffect] 未配置 AbilityActionDataSO。");
                return;
            }

            // The owner core is the requester and the resolved target is the receiver;
            // abilityDataSo is passed along as the request's source ability.
            var request = new AbilityActionRequest(core, resolvedTarget, data.Action, abilityDataSo);
            var result = SubjectFuncEvent<RequestAbilityActionEvent, Core, AbilityActionRequest, AbilityActionRequestResult>
                .Trigger(resolvedTarget, request);

            // With warnings off, the result is discarded, so a rejection goes unnoticed.
            if (!data.WarnWhenRejected)
            {
                return;
            }

            if (!result.HasValue)
            {
                Warn("目标没有处理动作请求: " + data.Action.name);
            }
            else if (!result.Value.IsAccepted)
            {
                Warn("动作请求被拒绝: " + data.Action.name + " " + result.Value.Reason);
            }
        }

        private static void Warn(string message)
        {
            Debug.LogWarning("[RequestAbilityActionEffect] " + message);
        }
    }

    [System.Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Gameplay,
        "请求能力动作",
        "向目标发起一个 Ability Action 请求，由目标运行时决定是否进入动作。",
        "这个 Effect 只提交语义化动作请求，不直接切 Animator、补弹或加 Buff。适合配合 InputActionTrigger 先请求换弹、祈祷、磨刀等动作，再由 AbilityActionTrigger 在动作生命周期或事件点触发真正玩法效果。")]
    [MovedFrom(true, null, "POB.Runtime")]
    public class RequestAbilityActionEffectData : EffectComponentData<RequestAbilityActionEffect>
    {
        [field: SerializeField]
        public AbilityActionDataSO Action { get; private set; }

        [field: SerializeField]
        public bool WarnWhenRejected { get; private set; } = false;
    }
}
