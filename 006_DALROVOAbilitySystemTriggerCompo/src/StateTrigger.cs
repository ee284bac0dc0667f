/*
 * Fires the ability whenever the owning core reports entering a state listed in TriggerState. The
 * handler stays registered on DALROVOEvents.OnState from OnAdd to OnRemove and checks each
 * reported state against the set.
 */
using System;
using System.Collections.Generic;
using DALROVO.FSMSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Trigger,
        "状态机状态",
        "进入指定状态时触发，适合状态机节点联动。",
        "当角色切入配置的 StateType 时触发。常用于攻击起手、硬直结束、特殊技能阶段、Boss 切状态时挂上额外效果。"
    )]
    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class StateTriggerData : TriggerComponentData<StateTrigger>
    {
        /// <summary>
        /// An empty set matches no state, so the trigger never fires; repeated entries collapse
        /// because it is a set.
        /// </summary>
        [field: SerializeField] public HashSet<StateType> TriggerState { get; private set; } = new();
    }

    public class StateTrigger : TriggerComponent<StateTriggerData>
    {
        public override void OnAdd()
        {
            DALROVOEvents.OnState.Register(core, HandleState);
        }

        public override void OnRemove()
        {
            DALROVOEvents.OnState.Unregister(core, HandleState);
        }

        private void HandleState(StateType type)
        {
            if (data.TriggerState.Contains(type))
            {
                Trigger(core);
            }
        }
    }
}
