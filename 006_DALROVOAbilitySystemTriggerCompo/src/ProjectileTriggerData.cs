/*
 * Serialized settings for the projectile trigger: three event switches, a contact disable option,
 * a disable-reason filter, a shared threshold and a projectile filter.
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
        "投射物事件",
        "监听投射物伤害命中、无伤害物理接触或禁用事件，可按特定投射物累计次数。",
        "OnHit 依赖伤害事件；OnContact 直接提供实际接触 Core，适合无伤害弹体并可限定 AccessibleTarget；OnDisable 可选择只响应环境、超时、射程或终点结算。异步 Effect 不应使用 DisableAfterContact 提前卸载自身 Ability。")]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ProjectileTriggerData : TriggerComponentData<ProjectileTrigger>
    {
        /// <summary>
        /// Gates the handler for the damage event raised on the core.
        /// </summary>
        [field: SerializeField, Tooltip("是否在投射物击中目标时触发")]
        public bool OnHit { get; private set; }

        /// <summary>
        /// Only takes effect when the ability's owner is a Projectile, since contact is subscribed
        /// on that projectile alone.
        /// </summary>
        [field: SerializeField,
                Tooltip("是否在投射物物理接触目标时触发；不要求 ProjectileDamage，也不会产生伤害事件。")]
        public bool OnContact { get; private set; }

        /// <summary>
        /// Disables the projectile after a contact hit in which at least one new accessible target
        /// made the counter reach the threshold.
        /// </summary>
        [field: SerializeField,
                Tooltip("OnContact 成功触发后立即禁用本投射物；未命中 AccessibleTarget 时不会禁用。")]
        public bool DisableAfterContact { get; private set; }

        /// <summary>
        /// Gates the handler for the disable event raised on the core.
        /// </summary>
        [field: SerializeField, Tooltip("是否在投射物被禁用时触发")]
        public bool OnDisable { get; private set; }

        /// <summary>
        /// Accepted reasons: EnvironmentContact, Timeout, DistanceLimit, ReachedEndpoint and
        /// TimeoutOrDistance.
        /// </summary>
        [field: SerializeField,
                Tooltip("OnDisable 仅接受环境接触、射程/生命周期终点或显式到达终点；owner 失活和通用回池不会触发。")]
        public bool SettlementOnlyOnDisable { get; private set; }

        /// <summary>
        /// Shared by all three event kinds; a value of 1 or less fires on every counted event.
        /// </summary>
        [field: SerializeField, Tooltip("触发事件所需的计数")]
        public int TriggerThreshold { get; private set; } = 1;

        /// <summary>
        /// An empty set accepts any projectile. Hit and disable check the event's projectile, while
        /// contact checks the owner projectile.
        /// </summary>
        [field: SerializeField, Tooltip("触发事件的投射物数据集合")]
        public HashSet<ProjectileDataSO> TriggerData { get; private set; } = new HashSet<ProjectileDataSO>();
    }
}
