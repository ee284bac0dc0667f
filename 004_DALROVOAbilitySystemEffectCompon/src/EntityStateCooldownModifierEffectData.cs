/*
 * Serializable settings read by EntityStateCooldownModifierEffect. They hold a lifetime mode, a
 * map from Entity FSM StateType to lists of StatModifier, and a duration in seconds. Every
 * property has a private setter, so the values come from serialized data rather than from code.
 */
#nullable disable
using System.Collections.Generic;
using DALROVO.CoreSystem;
using DALROVO.FSMSystem;
using DALROVO.ModifierSystem;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [System.Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Effect,
        "修改实体状态冷却",
        "给 Entity 状态机的指定 StateType 冷却挂运行时修正，适合攻击冷却、特殊攻击节奏和 Boss 状态节奏调整。",
        "这个 Effect 修改的是 Entity FSM state cooldown runtime stat，不会改 StateTransitionDataSO.Cooldown 配置本身，也不会影响 TCE CooldownCondition 或玩家 SkillCoolDown。Modifiers 按 StateType 配置，运行时以本 Effect 对目标 Entity 的独立 token 清理。")]
    [MovedFrom(true, null, "POB.Runtime")]
    public class EntityStateCooldownModifierEffectData : EffectComponentData<EntityStateCooldownModifierEffect>
    {
        [field: SerializeField]
        [field: Tooltip("跟随 Ability 卸载清理，或按目标 Core 本地时间自动恢复。")]
        public EntityStateCooldownModifierLifetimeMode LifetimeMode { get; private set; }

        /// <summary>
        /// Starts as an empty dictionary, so newly created data has no modifiers instead of a null
        /// map.
        /// </summary>
        [field: SerializeField]
        [field: Tooltip("按 Entity FSM StateType 修改运行期冷却。配置值仍来自 StateTransitionDataSO.Cooldown，这里只挂 runtime modifier。")]
        public Dictionary<StateType, List<StatModifier>> Modifiers { get; private set; } = new();

        /// <summary>
        /// Min(0f) keeps inspector edits from going below zero; new instances default to one
        /// second.
        /// </summary>
        [field: SerializeField]
        [field: Tooltip("ForDuration 模式下的修正秒数，使用目标 Core 本地时间。")]
        [field: Min(0f)]
        public float Duration { get; private set; } = 1f;
    }
}
