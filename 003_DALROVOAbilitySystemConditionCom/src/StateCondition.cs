/*
 * Checks the current state type of the trigger target and of the component's own core against two
 * optional sets. A null or empty set accepts any state. Both sides must pass before Invert is
 * applied to the combined result.
 */
using System.Collections.Generic;
using DALROVO.FSMSystem;
using UnityEngine;
using APIUpdating = UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.ConditionComponents
{
    public class StateCondition : ConditionComponent<StateConditionData>
    {
        public override bool CheckCondition(CoreSystem.Core target, object source)
        {
            bool targetCond = (data.TargetStates == null || data.TargetStates.Count == 0 || data.TargetStates.Contains(target.CurrentStateType));
            bool sourceCond = (data.SourceStates == null || data.SourceStates.Count == 0 || data.SourceStates.Contains(core.CurrentStateType));

            // Invert flips the combined result, so with both sets empty and Invert on, the
            // condition always fails.
            bool finalCond = targetCond && sourceCond;

            if (data.Invert)
            {
                finalCond = !finalCond;
            }

            return finalCond;
        }
    }
    
    /// <summary>
    /// 也可以用来检查 source 的状态是否满足某个条件
    /// </summary>
    [System.Serializable]
    [APIUpdating.MovedFrom(true, null, "DALROVO.Runtime")]
    [AbilityComponentDoc(AbilityComponentDocCategory.Condition, "状态条件", "检查 target 或 source 当前是否处于指定状态。", "与 StateTrigger 的区别在于它不负责监听状态变化，只在本次触发时做一次当前状态检查。适合限制效果只能在某些动作阶段内生效。")]
    public class StateConditionData : ConditionComponentData<StateCondition>
    {
        [field: SerializeField] public bool Invert { get; private set; }
        /// <summary>
        /// TargetStates is compared with the target's state and SourceStates with the owner core's
        /// state, not with the source argument.
        /// </summary>
        [field: SerializeField] public HashSet<StateType> TargetStates { get; private set; } = new HashSet<StateType>();
        [field: SerializeField] public HashSet<StateType> SourceStates { get; private set; } = new HashSet<StateType>();
    }
}
