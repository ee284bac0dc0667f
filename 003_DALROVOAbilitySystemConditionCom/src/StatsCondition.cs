/*
 * Gates an ability on stat thresholds for the effect target and for the owning core, with an
 * optional latch that lets a met condition pass only once until it stops being met. The latch is
 * cleared when the component is added and whenever a check fails, and is set by OnAbilityExecuted
 * after an execution.
 */
using DALROVO.CoreSystem;
using DALROVO.Weapons;
using UnityEngine;

namespace DALROVO.AbilitySystem.ConditionComponents
{
    public class StatsCondition : ConditionComponent<StatsConditionData>, IAbilityExecutionListener
    {
        private bool hasTriggered = false;

        public override void OnAdd()
        {
            hasTriggered = false;
        }

        public override bool CheckCondition(Core target, object source)
        {
            // Both sides must pass; the source side reads the owning core, not the source
            // argument.
            bool conditionMet =
                CheckStat(target, data.EnableTarget, data.TargetInfo) &&
                CheckStat(core, data.EnableSource, data.SourceInfo);

            if (!conditionMet)
            {
                // Failing the threshold re-arms the once-only latch for the next time it is met.
                hasTriggered = false;
                return false;
            }

            if (data.OnlyTriggerOnceWhenMet && hasTriggered)
                return false;

            return true;
        }

        public void OnAbilityExecuted(Core target)
        {
            if (data.OnlyTriggerOnceWhenMet)
                hasTriggered = true;
        }

        private bool CheckStat(Core coreEntity, bool isEnabled, StatsConditionInfo info)
        {
            if (!isEnabled) return true;

            var stats = coreEntity.GetCoreComponent<Stats>();
            if (!stats) return false;

            var currentValue = stats.GetStat(info.StatType).CurrentValue;
            // Percentage thresholds scale the stat's maximum: Threshold 0.3 with a maximum of 200
            // compares the current value against 60.
            var maxValue = info.IsPercentage
                ? info.Threshold * stats.GetStat(info.StatType).MaxValue
                : info.Threshold;

            return currentValue.CheckThreshold(info.ComparisonType, maxValue);
        }
    }
}
