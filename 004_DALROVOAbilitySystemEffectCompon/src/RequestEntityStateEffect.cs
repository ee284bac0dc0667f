/*
 * Moves the target's Entity into a configured FSM state, either at once through ChangeState or by
 * queuing a prioritized request that the entity handles later. Both paths pass this ability as the
 * source. TryResolveEntity finds the Entity by checking the Core's Root first and then searching
 * the parents. When no Entity is found, MissingTargetPolicy decides whether to log a warning or
 * skip silently.
 */
using DALROVO.CoreSystem;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [MovedFrom(true, null, "POB.Runtime")]
    public class RequestEntityStateEffect : EffectComponent<RequestEntityStateEffectData>
    {
        public override void ExecuteEffect(Core target)
        {
            // A null target Core also goes through the missing-target path, and the warning prints
            // it as "<null>".
            var targetCore = ResolveTarget(target);
            if (!TryResolveEntity(targetCore, out var entity))
            {
                ReportMissingTarget(targetCore, nameof(RequestEntityStateEffect), data.MissingTargetPolicy);
                return;
            }

            var source = abilityDataSo;
            switch (data.SwitchMode)
            {
                case EntityStateSwitchMode.Immediate:
                    // Immediate ignores Priority; only the queued path uses it.
                    entity.ChangeState(data.StateType, data.EnterCount, source);
                    break;
                case EntityStateSwitchMode.AfterCurrentStateExit:
                    // Argument order differs from ChangeState, with priority and source coming
                    // before the enter count.
                    entity.EnqueueStateRequest(data.StateType, data.Priority, source, data.EnterCount);
                    break;
                default:
                    // A switch mode not listed here logs its value and makes no state change.
                    Debug.LogWarning($"[{nameof(RequestEntityStateEffect)}] Unsupported switch mode: {data.SwitchMode}");
                    break;
            }
        }

        private static void ReportMissingTarget(Core targetCore, string effectName, EntityStateRequestMissingTargetPolicy policy)
        {
            if (policy == EntityStateRequestMissingTargetPolicy.SilentSkip)
            {
                return;
            }

            Debug.LogWarning($"[{effectName}] Target {(targetCore != null ? targetCore.name : "<null>")} is not an Entity, skipped.");
        }

        /// <summary>
        /// Internal and static so other code in this assembly can reuse the same lookup.
        /// </summary>
        internal static bool TryResolveEntity(Core targetCore, out Entity entity)
        {
            entity = null;
            if (!targetCore)
            {
                return false;
            }

            // The Root's own Entity is preferred; the parent search only runs when Root is missing
            // or has no Entity.
            if (targetCore.Root && targetCore.Root.TryGetComponent(out entity))
            {
                return true;
            }

            entity = targetCore.GetComponentInParent<Entity>();
            // The implicit Unity object-to-bool conversion returns false when no Entity is found
            // or the found one is destroyed.
            return entity;
        }
    }

    [System.Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Gameplay,
        "请求实体状态",
        "让目标 Entity 立刻或延迟进入指定状态，并可连续进入多次。",
        "SwitchMode=Immediate 会直接调用 Entity.ChangeState，适合需要马上打断当前状态的演出或强制行为；目标已经处于同一状态时也会交给 Entity/FSM 重进路径处理，从头重播目标状态。SwitchMode=AfterCurrentStateExit 会等当前状态自己发出转场时再由状态机按 Priority 统一处理，Priority 是整数且数值越小越优先，同优先级时后提交覆盖先提交；同一个 AbilityDataSO 重复提交同状态 pending 请求时会替换旧请求，不会堆积成多次进入。EnterCount 大于 1 时，目标状态每次自然想转出都会先重进同一状态，强制从头重播目标动画，直到达到配置次数。状态自身 self-transition 的无限自循环保护保留在 Entity 状态运行期，而不是由本 Effect 吞掉合法重触发。")]
    [MovedFrom(true, null, "POB.Runtime")]
    public class RequestEntityStateEffectData : EffectComponentData<RequestEntityStateEffect>
    {
        [field: SerializeField]
        public DALROVO.FSMSystem.StateType StateType { get; private set; }

        [field: SerializeField, Tooltip("数值越小越优先，和 StateTransition.Priority 口径一致。")]
        public int Priority { get; private set; }

        [field: SerializeField, Min(1)]
        public int EnterCount { get; private set; } = 1;

        [field: SerializeField]
        public EntityStateRequestMissingTargetPolicy MissingTargetPolicy { get; private set; }

        /// <summary>
        /// New data defaults to the queued mode instead of Immediate.
        /// </summary>
        [field: SerializeField]
        public EntityStateSwitchMode SwitchMode { get; private set; } = EntityStateSwitchMode.AfterCurrentStateExit;
    }
}
