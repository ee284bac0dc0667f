/*
 * Adds or removes stat modifiers on the Stats component of the resolved target core. ExecuteEffect
 * caches that Stats in a field, and OnRemove uses the cached reference to take back modifiers
 * registered under this ability's source.
 */
#nullable disable
using System.Collections.Generic;
using DALROVO.CoreSystem;
using DALROVO.ModifierSystem;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
namespace DALROVO.AbilitySystem.EffectComponents
{
    [System.Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Effect,
        "修改属性",
        "给角色添加或移除属性修正，适合长期增益和减益。",
        "Modifiers 会作用到 Effect Target 解析出的 Core。和 ChangeCurrentStatsAbility 不同，这里改的是 Stats 修正器，会持续影响面板和后续计算。")]
    [MovedFrom(true, null, "POB.Runtime")]
    public class ModStatAbilityData : EffectComponentData<ModStatAbility>
    {
        [field: SerializeField]
        public bool Remove { get; private set; }

        [field: SerializeField]
        public AbilityDataSO RemoveFromSource { get; private set; }

        [field: SerializeField]
        [field: Tooltip("作用到 Effect Target 解析出的 Core。")]
        public Dictionary<StatType, List<StatModifier>> Modifiers { get; private set; } = new();
    }

    [MovedFrom(true, null, "POB.Runtime")]
    public class ModStatAbility : EffectComponent<ModStatAbilityData>
    {
        /// <summary>
        /// Holds the Stats from the most recent ExecuteEffect, so OnRemove reaches only the last
        /// resolved target.
        /// </summary>
        private Stats stats;

        public override void ExecuteEffect(Core target)
        {
            var modifiers = data.Modifiers;
            if (modifiers == null || modifiers.Count <= 0)
            {
                return;
            }

            if (!TryResolveTarget(target, out var targetCore))
            {
                return;
            }

            // Because it is an out argument, the field is written even when the lookup fails.
            if (!targetCore.TryGetCoreComponent(out stats))
            {
                return;
            }

            if (!data.Remove)
            {
                stats.AddStatModifier(data.Modifiers, abilityDataSo);
            }
            else
            {
                // Remove mode takes modifiers away by RemoveFromSource, so it can strip entries
                // that a different ability added.
                stats.RemoveStatModifier(data.Modifiers, data.RemoveFromSource);
            }
        }

        public override void OnRemove()
        {
            if (stats)
            {
                var modifiers = data.Modifiers;
                if (modifiers != null && modifiers.Count > 0)
                {
                    // Removal is keyed by abilityDataSo, the same source that AddStatModifier used
                    // above.
                    stats.RemoveStatModifier(data.Modifiers, abilityDataSo);
                }
            }
        }
    }
}
