/*
 * Chains abilities by firing whenever any ability in RequiredData executes on the same core. OnAdd
 * registers one handler per listed ability, keyed by the pair (core, ability), and OnRemove
 * unregisters the same pairs. RequiredData should therefore stay the same between the two calls.
 * The upstream execution's target and source are passed on unchanged.
 */
using System;
using System.Collections.Generic;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    public class AbilityExecuteTrigger : TriggerComponent<AbilityExecuteTriggerData>
    {
        public override void OnAdd()
        {
            foreach (var ability in data.RequiredData)
            {
                // The tuple compares by value, so only executions of this ability on this core
                // reach the handler.
                var key = (core, ability);
                SubjectEvent<OnExecuteAbilityWithContextEvent, (Core, AbilityDataSO), AbilityExecutionEventContext>
                    .Register(key, HandleTrigger);
            }
        }

        public override void OnRemove()
        {
            foreach (var ability in data.RequiredData)
            {
                var key = (core, ability);
                SubjectEvent<OnExecuteAbilityWithContextEvent, (Core, AbilityDataSO), AbilityExecutionEventContext>
                    .Unregister(key, HandleTrigger);
            }
        }

        private void HandleTrigger(AbilityExecutionEventContext context)
        {
            // This uses the upstream execution's target and source rather than this component's
            // core.
            Trigger(context.Target, context.Source);
        }
    }

    [AbilityComponentDoc(
        AbilityComponentDocCategory.Trigger,
        "监听其他 Ability",
        "当指定 AbilityData 被执行时触发，适合做连锁触发或同步效果。",
        "当 RequiredData 中任一 Ability 被执行时触发当前能力，并沿用上游 Ability 本次执行的 target 与 source。常用于把复杂效果拆成多个 Ability 后再串起来，或让被动监听主动技能的释放；下游可继续使用 SourceCondition 区分上游命中来自技能、武器或其他数据源。"
    )]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    [Serializable]
    public class AbilityExecuteTriggerData : TriggerComponentData<AbilityExecuteTrigger>
    {
        /// <summary>
        /// As a HashSet, an ability listed twice collapses to one entry and so to one registration.
        /// </summary>
        [field: SerializeField] public HashSet<AbilityDataSO> RequiredData { get; private set; } = new HashSet<AbilityDataSO>();
    }
}
