/*
 * Declares the serialized settings for StatsCondition: a threshold description per side, enable
 * flags for the target and source sides, and the once-only switch. StatsConditionInfo names the
 * stat, the threshold and the comparison, with IsPercentage deciding whether Threshold is an
 * absolute value or a fraction of the stat's maximum. Also declares an enum classifying incoming
 * hit sources as any, core or non-core.
 */
using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.ConditionComponents
{
    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public struct StatsConditionInfo
    {
        [field: Tooltip("Stat type to check")]
        [field: SerializeField] public StatType StatType { get; private set; }
        [field: SerializeField] public bool IsPercentage { get; private set; }
        [field: Tooltip("If 'Is Percentage' is checked, set value between 0 and 1 (0% to 100%). Otherwise, set the absolute value.")]
        [field: SerializeField] public float Threshold { get; private set; }
        [field: SerializeField] public ComparisonType ComparisonType { get; private set; }
    }

    [MovedFrom(true, null, "DALROVO.Runtime")]
    public enum IncomingHitSourceKind
    {
        Any,
        Core,
        NonCore
    }

    [Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Condition,
        "属性条件",
        "检查 target 或 source 的属性值是否达到阈值。",
        "可比较生命、护甲、暴击率等任意 StatType，并支持百分比语义。适合做低血强化、高护甲破防、能力值门槛等判断。")]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class StatsConditionData : ConditionComponentData<StatsCondition>
    {
        /// <summary>
        /// A disabled side counts as passed, so with both flags off the condition passes unless the
        /// once-only latch blocks it.
        /// </summary>
        [field: SerializeField] public bool EnableTarget { get; private set; }
        [field: SerializeField] public StatsConditionInfo TargetInfo { get; private set; }
        [field: SerializeField] public bool EnableSource { get; private set; }
        [field: SerializeField] public StatsConditionInfo SourceInfo { get; private set; }
        /// <summary>
        /// When set, StatsCondition passes once per stretch of being met and needs a failed check
        /// before it can pass again.
        /// </summary>
        [field: Tooltip("If checked, the condition can only be triggered once when the threshold is reached.")]
        [field: SerializeField] public bool OnlyTriggerOnceWhenMet { get; private set; }
    }
}
