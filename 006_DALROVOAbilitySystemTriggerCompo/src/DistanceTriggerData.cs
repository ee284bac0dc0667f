/*
 * Serialized settings that DistanceTrigger hands straight to DistanceNotifier.Start, with one
 * field for each start parameter.
 */
using System;
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using DALROVO.Utilities.Notifiers;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    [Serializable]
    [AbilityComponentDoc(AbilityComponentDocCategory.Trigger, "距离阈值", "按距离阈值触发，可做进圈、离圈和远近判定。",
        "DistanceTrigger 会持续比较 source 与 target 的距离，并支持进入范围或离开范围两种语义。适合近战增伤、脱战失效、站位奖励或区域边界判定。")]
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class DistanceTriggerData : TriggerComponentData<DistanceTrigger>
    {
        /// <summary>
        /// Default values for a new asset: isInside false, distance 5, loop enabled, and
        /// DistanceMode.Relative. Changing a default affects only newly created data, because
        /// existing assets keep their stored values.
        /// </summary>
        [field: SerializeField] public bool TriggerWhenInside { get; private set; } = false;
        [field: SerializeField] public float TriggerDistance { get; private set; } = 5;
        [field: SerializeField] public bool TriggerLoop { get; private set; } = true;
        [field: SerializeField] public DistanceMode TriggerMode { get; private set; } = DistanceMode.Relative;
    }
}
