/*
 * Serialized settings for the health-change trigger: whether to evaluate when added, the unit of
 * the threshold, and a signed threshold that picks the direction.
 */
using System;
using DALROVO.CoreSystem.StatsSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using DALROVO.AbilitySystem;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    [Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Trigger,
        "生命变化",
        "生命值变化达到阈值时触发，可看绝对值或百分比。",
        "适合做掉血护盾、受疗加成、斩杀前置或血线阶段切换。它关注的是单次生命变化量，不是当前总血量区间。")]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class OnHealthChangeTriggerData : TriggerComponentData<OnHealthChangeTrigger>
    {
        /// <summary>
        /// When true, OnAdd skips the immediate check and starts both baselines at the current
        /// health ratio.
        /// </summary>
        [field: SerializeField, Tooltip("Trigger On Add")] public bool DontTriggerOnAdd { get; private set; }
        
        /// <summary>
        /// When false, the threshold is in health points and is divided by max health each time it
        /// is evaluated.
        /// </summary>
        [field: SerializeField, Tooltip("Use percentage (0-1) or absolute value for the health change threshold.")]
        public bool UsePercentage { get; private set; }

        /// <summary>
        /// The sign picks the direction: positive counts healing, negative counts damage, and about
        /// zero fires on every change.
        /// </summary>
        [field: SerializeField,
                Tooltip(
                    "If 'Is Percentage' is checked, set value between 0 and 1. Otherwise, set the absolute value.")]
        public float HealthChangeThreshold { get; private set; }
    }
}
