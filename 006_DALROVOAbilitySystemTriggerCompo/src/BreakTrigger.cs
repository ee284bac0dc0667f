/*
 * Listens to the global break event and fires the ability for breaks on its own core or on other
 * cores, depending on TargetSelf.
 */
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    public class BreakTrigger : TriggerComponent<BreakTriggerData>
    {
        public override void OnAdd()
        {
            BreakEvent.Register(HandleBreak);
        }

        public override void OnRemove()
        {
            BreakEvent.Unregister(HandleBreak);
        }

        private void HandleBreak(Core target)
        {
            // This amounts to firing when "target is core" equals TargetSelf; with TargetSelf
            // false, a break on the owner is ignored and a break on any other core fires.
            if (data.TargetSelf == false && target != core
                || data.TargetSelf == true && target == core)
                Trigger(target);
        }
    }

    [System.Serializable]
    [AbilityComponentDoc(AbilityComponentDocCategory.Trigger,
        "Break 事件",
        "在破韧或 Break 发生时触发，适合打断奖励和脆弱窗口联动。",
        "当目标进入 Break 相关事件时触发当前能力。通常配合伤害、控制或易伤效果，做出破韧后的额外收益。")]    
    [MovedFrom(autoUpdateAPI: true, sourceClassName: null, sourceNamespace: null, sourceAssembly: "DALROVO.Runtime")]
    public class BreakTriggerData : TriggerComponentData<BreakTrigger>
    {
        [field: SerializeField]
        public bool TargetSelf { get; private set; } = false;
    }
}
