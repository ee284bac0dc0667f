/*
 * Turns one of four skill or ultimate events on the owning core into an ability trigger. OnAdd
 * reads the configured TriggerType to choose which DALROVOEvents channel HandleTrigger registers
 * on. OnRemove reads it again to unregister from the same channel, so the two stay paired only
 * while TriggerType is unchanged between them. Every raise of the chosen channel calls Trigger
 * with the core.
 */
using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Trigger,
        "技能/大招事件",
        "监听主动技能和大招状态事件，适合职业循环联动。",
        "当技能被使用、充能恢复，或大招开启/结束时触发。适合做职业资源返还、形态切换、技能链条和大招期间的额外强化。"
    )]
    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class SkillUltTriggerData : TriggerComponentData<SkillUltTrigger>
    {
        /// <summary>
        /// Chooses the single channel this trigger listens to; a value outside the four handled
        /// cases registers nothing, so the trigger never fires.
        /// </summary>
        [field: SerializeField] public SkillUltTriggerType TriggerType { get; private set; }
    }

    public class SkillUltTrigger : TriggerComponent<SkillUltTriggerData>
    {
        public override void OnAdd()
        {
            switch (data.TriggerType)
            {
                case SkillUltTriggerType.SkillUsed:
                    DALROVOEvents.OnSkillUsed.Register(core, HandleTrigger);
                    break;
                case SkillUltTriggerType.SkillStackRecovered:
                    DALROVOEvents.OnSkillStackRecovered.Register(core, HandleTrigger);
                    break;
                case SkillUltTriggerType.UltActivated:
                    DALROVOEvents.OnUltActivated.Register(core, HandleTrigger);
                    break;
                case SkillUltTriggerType.UltEnded:
                    DALROVOEvents.OnUltEnded.Register(core, HandleTrigger);
                    break;
            }
        }

        public override void OnRemove()
        {
            switch (data.TriggerType)
            {
                case SkillUltTriggerType.SkillUsed:
                    DALROVOEvents.OnSkillUsed.Unregister(core, HandleTrigger);
                    break;
                case SkillUltTriggerType.SkillStackRecovered:
                    DALROVOEvents.OnSkillStackRecovered.Unregister(core, HandleTrigger);
                    break;
                case SkillUltTriggerType.UltActivated:
                    DALROVOEvents.OnUltActivated.Unregister(core, HandleTrigger);
                    break;
                case SkillUltTriggerType.UltEnded:
                    DALROVOEvents.OnUltEnded.Unregister(core, HandleTrigger);
                    break;
            }
        }

        /// <summary>
        /// The skill argument is not inspected, so a use or recovery of any skill on this core
        /// fires the trigger.
        /// </summary>
        private void HandleTrigger(SkillDataSO skillData)
        {
            Trigger(core);
        }
    }
}
