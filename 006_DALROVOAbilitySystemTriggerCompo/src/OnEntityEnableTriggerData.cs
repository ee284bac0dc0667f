/*
 * Serialized settings for the entity-enable trigger: two filter lists, each of which accepts
 * everything when left empty.
 */
using System;
using System.Collections.Generic;
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using DALROVO.AbilitySystem;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    [Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Trigger,
        "实体启用",
        "指定实体启用时触发，适合召唤、刷怪和出场联动。",
        "当目标实体被激活并进入场景流程时触发，可按实体名和实体类型过滤。常用于召唤物登场效果、敌人出生奖励，或特定单位出现时的全局响应。")]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class OnEntityEnableTriggerData : TriggerComponentData<OnEntityEnableTrigger>
    {
        /// <summary>
        /// The trigger copies each entry's Name and compares it with the enabled entity's
        /// EntityName.
        /// </summary>
        [field: SerializeField] public List<EntityName> RequiredName { get; private set; } = new List<EntityName>();
        /// <summary>
        /// Compared with the Core's EntityType; a null list also accepts any type.
        /// </summary>
        [field: SerializeField] public List<EntityType> RequiredType { get; private set; } = new List<EntityType>();
    }
}
