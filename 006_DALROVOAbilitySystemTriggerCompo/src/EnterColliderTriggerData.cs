/*
 * Serialized settings for EnterColliderTrigger, holding a single optional id used to filter the
 * scene-wide collider enter events it receives.
 */
using System;
using DALROVO.CoreSystem;
using UnityEngine;
using DALROVO.Utilities.Notifiers;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    [Serializable]
    [AbilityComponentDoc(AbilityComponentDocCategory.Trigger, "进入碰撞体", "进入碰撞体时触发，适合机关区域、陷阱和拾取检测。",
        "当关联碰撞体首次接触到目标时触发一次。常用于场景机关、区域伤害、触碰拾取或需要碰撞进入瞬间才响应的效果。")]
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class EnterColliderTriggerData : TriggerComponentData<EnterColliderTrigger>
    {
        /// <summary>
        /// EnterColliderTrigger tests this value with string.IsNullOrEmpty, so both null and an
        /// empty string turn the filter off.
        /// </summary>
        [field: SerializeField, Tooltip("留空则不过滤，响应场景内任意 DALROVOCollider 的进入事件；填写后只响应 ColliderId 一致的实例。")]
        public string RequiredColliderId { get; private set; }
    }
}
