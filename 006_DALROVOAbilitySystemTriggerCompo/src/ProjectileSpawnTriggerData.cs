/*
 * Serialized filter and count for the spawn trigger.
 */
using System;
using System.Collections.Generic;
using DALROVO.Projectiles;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using DALROVO.AbilitySystem;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    [Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Trigger,
        "投射物生成",
        "生成投射物达到次数时触发，适合子弹流联动。",
        "这个 Trigger 统计投射物生成次数，可筛特定 ProjectileData。常用于每 N 发触发追加射击、特殊弹分裂、或命中前就生效的发射侧奖励。")]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ProjectileSpawnTriggerData : TriggerComponentData<ProjectileSpawnTrigger>
    {
        /// <summary>
        /// Compared with each spawned projectile's ProjectileData.
        /// </summary>
        [field: SerializeField, Tooltip("The set of ProjectileDataSO that will trigger this event. If empty, any projectile spawn will trigger the event.")]
        public HashSet<ProjectileDataSO> TriggerData { get; private set; } = new HashSet<ProjectileDataSO>();
        /// <summary>
        /// The default of 1 fires on every matching spawn; zero or a negative value acts the same,
        /// because the counter reaches it on the first increment.
        /// </summary>
        [field: SerializeField, Tooltip("Number of spawns required to trigger the event.")]
        public int TriggerThreshold { get; private set; } = 1;
    }
}
