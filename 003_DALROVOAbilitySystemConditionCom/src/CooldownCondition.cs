/*
 * Throttles an ability by domain time: the cooldown starts over each time the ability executes,
 * and the condition passes once at least the cooldown has elapsed since then. The cooldown length
 * lives in a Stat that is registered for the ability's CoolDown stat while the component is
 * attached.
 */
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using DALROVO.CoreSystem.StatsSystem;
using DALROVO.ModifierSystem;
using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.ConditionComponents
{
    public class CooldownCondition : ConditionComponent<CooldownConditionData>
    {
        private float lastTriggeredDomainTime;
        private readonly Stat modCD = new();
        /// <summary>
        /// Read on every access, so a change to the stat's maximum affects the next check.
        /// </summary>
        private float cd => modCD.MaxValue;
        public override void OnAdd()
        {
            StatModifierManagerBase<AbilityDataSO, AbilityStatType>.RegisterStat(abilityDataSo, AbilityStatType.CoolDown, modCD, data.CooldownDuration);
            if (data.StartWithZero)
            {
                // Backdating by one cooldown lets the first check pass: with cd 5 and DomainTime
                // 0, 0 - (-5) = 5, which meets 5.
                lastTriggeredDomainTime = -cd;
            }
            else
            {
                lastTriggeredDomainTime = core.DomainTime;
            }
            // The restart is driven by the ability's execute event, not by this condition passing.
            // OnRemove undoes both registrations.
            OnExecuteAbilityEvent.Register((core, abilityDataSo), ResetCooldown);
        }
        public override void OnRemove()
        {
            StatModifierManagerBase<AbilityDataSO, AbilityStatType>.UnregisterStat(abilityDataSo, AbilityStatType.CoolDown, modCD);
            OnExecuteAbilityEvent.Unregister((core, abilityDataSo), ResetCooldown);
        }
        private void ResetCooldown(Core target)
        {
            lastTriggeredDomainTime = core.DomainTime;
        }
        public override bool CheckCondition(Core target, object source)
        {
            bool result = core.DomainTime - lastTriggeredDomainTime >= cd;
            return result;
        }
    }

    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Condition,
        "冷却条件",
        "限制能力触发频率，是最常用的基础节流条件。",
        "每次条件通过后都会进入冷却，直到冷却结束才允许再次触发。适合给被动、连锁效果和定时类 Trigger 做最基础的触发间隔控制。")]
    public class CooldownConditionData : ConditionComponentData<CooldownCondition>
    {
        [field: SerializeField, Tooltip("If checked, cooldown will be reset to 0 upon initialization.")]
        public bool StartWithZero { get; private set; }
        [field: SerializeField, Min(0.1f), Tooltip("Duration of the cooldown in seconds.")]
        public float CooldownDuration { get; private set; }
    }
}
