/*
 * Serializable settings for the SpawnObjectFromPool effect: two flags that pick whether the spawn
 * position comes from the ability owner or from the trigger source instead of the target, and a
 * map from each prefab to spawn to its Vector3 offset.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.Serialization;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [System.Serializable]
    [AbilityComponentDoc(AbilityComponentDocCategory.Presentation, "对象池生成", "从对象池生成预制体，适合纯表现或轻量逻辑对象。", "适合生成特效、提示物、场景道具或不需要完整实体系统的对象。和 SpawnEntityAbility 相比，它更轻量，也更偏表现层。")]
    [MovedFrom(true, null, "POB.Runtime", null)]
    public class SpawnObjectFromPoolData : EffectComponentData<SpawnObjectFromPool>
    {
        /// <summary>
        /// FormerlySerializedAs lets data saved under either listed field name load into this
        /// property.
        /// </summary>
        [field: SerializeField, FormerlySerializedAs("useSourcePosition"), FormerlySerializedAs("<useSourcePosition>k__BackingField"), Tooltip("使用技能持有者(core)的位置而非目标(target)位置")] public bool UseOwnerPosition { get; set; } = false;
        [field: SerializeField, Tooltip("使用触发源（如命中子弹）的位置。优先级高于 UseOwnerPosition")] public bool UseTriggerSourcePosition { get; set; } = false;
        [field: SerializeField, Tooltip("Offset from core pos")] public Dictionary<GameObject, Vector3> Objects { get; private set; } = new();
    }
}
