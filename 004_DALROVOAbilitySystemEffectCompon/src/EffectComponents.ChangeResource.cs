/*
 * Adds or subtracts non-combat resources for the resolved effect target and for the ability
 * holder. Amounts come either from fixed integer tables or from formulas evaluated to integers.
 * Each non-empty table is sent as its own IncreaseResourceEvent, in this order: target fixed,
 * source fixed, target formula, source formula. Formula tables are turned into plain integer
 * dictionaries by CalculateResources first.
 */
using System;
using System.Collections.Generic;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using TelnoLio.Formula;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.AbilityEffect,
        "改资源",
        "增减金币、血样、关系值等非战斗资源。",
        "TargetResource 和 TargetFormulaResource 遵守 Effect Target；SourceResource 和 SourceFormulaResource 始终作用到 Ability 持有者。支持固定值和公式两种写法。")]
    [MovedFrom(true, null, "POB.Runtime", null)]
    public class ChangeResourceData : EffectComponentData<ChangeResource>
    {
        [field: SerializeField]
        [field: Tooltip("遵守 Effect Target 的固定资源变化。")]
        public Dictionary<ResourceType, int> TargetResource { get; private set; } = new();

        [field: SerializeField]
        [field: Tooltip("始终作用到 Ability 持有者的固定资源变化。")]
        public Dictionary<ResourceType, int> SourceResource { get; private set; } = new();

        [field: SerializeField]
        [field: Tooltip("遵守 Effect Target 的资源变化公式。公式结果会转换为整数。")]
        public Dictionary<ResourceType, FormulaAsset> TargetFormulaResource { get; private set; } = new();
        [field: SerializeField]
        [field: Tooltip("始终作用到 Ability 持有者的资源变化公式。公式结果会转换为整数。")]
        public Dictionary<ResourceType, FormulaAsset> SourceFormulaResource { get; private set; } = new();
    }

    [MovedFrom(true, null, "POB.Runtime", null)]
    public class ChangeResource : EffectComponent<ChangeResourceData>
    {
        public override void ExecuteEffect(CoreSystem.Core target)
        {
            // Stays null when there are no target rewards. In that case only the source triggers
            // below run, and they do not use it.
            CoreSystem.Core resolvedTarget = null;
            var hasTargetReward = data.TargetResource is { Count: > 0 }
                                  || (data.TargetFormulaResource is { Count: > 0 });
            // Resolving only when target rewards exist lets source-only configurations work
            // without a target. When target rewards exist and resolution fails, the source rewards
            // are skipped too.
            if (hasTargetReward && !TryResolveTarget(target, out resolvedTarget)) return;
            if (data.TargetResource is { Count: > 0 })
                SubjectEvent<IncreaseResourceEvent, CoreSystem.Core, Dictionary<ResourceType, int>>.Trigger(resolvedTarget, data.TargetResource);
            if (data.SourceResource is { Count: > 0 })
                SubjectEvent<IncreaseResourceEvent, CoreSystem.Core, Dictionary<ResourceType, int>>.Trigger(core, data.SourceResource);
            if (data.TargetFormulaResource is { Count: > 0 })
            {
                var resources = CalculateResources(data.TargetFormulaResource);
                // Each formula table gets its own event, separate from the fixed table, so one
                // resource type can be changed twice in one execution.
                SubjectEvent<IncreaseResourceEvent, CoreSystem.Core, Dictionary<ResourceType, int>>.Trigger(resolvedTarget, resources);
            }

            if (data.SourceFormulaResource is { Count: > 0 })
            {
                var resources = CalculateResources(data.SourceFormulaResource);
                SubjectEvent<IncreaseResourceEvent, CoreSystem.Core, Dictionary<ResourceType, int>>.Trigger(core, resources);
            }
                
        }

        /// <summary>
        /// Evaluates each formula against GameValueContext.Instance at call time. Results depend on
        /// the game state at that moment, and a new dictionary is built on every execution.
        /// </summary>
        private Dictionary<ResourceType, int> CalculateResources(Dictionary<ResourceType, FormulaAsset> formulaResources)
        {
            var resources = new Dictionary<ResourceType, int>();
            int value;
            FormulaEvaluationReport report = default;
            foreach (var (type, formula) in formulaResources)
            {
                // Floor rounding goes toward negative infinity, so 3.7 becomes 3 and -2.3 becomes
                // -3. The evaluation report is overwritten on each pass and never used afterwards.
                value = PobFormulaEvaluation.EvaluateToInt(formula, GameValueContext.Instance, FormulaRoundingMode.Floor, 0, out report);
                resources[type] = value;
            }

            return resources;
        }
    }
}
