/*
 * Compares a player's held resource amount against a threshold, for the trigger target and for
 * this component's own core, each side independently. CheckResource does the work for one side: it
 * returns true when that side is disabled, returns false for non-players, and otherwise reads
 * CurrentResources from the PlayerInventory component. The threshold is either a fixed int or the
 * floored result of a formula. Both sides must pass.
 */
using System;
using DALROVO.CoreSystem;
using UnityEngine;
using TelnoLio.Formula;
using APIUpdating = UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.ConditionComponents
{
    public class ResourceCondition : ConditionComponent<ResourceConditionData>
    {
        public override bool CheckCondition(Core target, object source)
        {
            bool checkTarget = CheckResource(target, data.EnableTarget, data.TargetInfo);
            // The "source" side checks the component's own core, not the source argument.
            bool checkSource = CheckResource(core, data.EnableSource, data.SourceInfo);
            return checkTarget && checkSource;
        }

        private bool CheckResource(Core target, bool isEnabled, ResourceConditionInfo info)
        {
            if (!isEnabled) return true;

            // An enabled side fails outright when its Core is not a player, because only players
            // are read for a resource inventory.
            if (!target.IsPlayer)
                return false;

            var resource = target.GetCoreComponent<CoreSystem.PlayerInventory>().ResourceInventory.CurrentResources;

            int anchor = info.Threshold;
            // The formula is used only when UseFormula is on and an asset is assigned; otherwise
            // the fixed Threshold stays. The result is rounded down with Floor, Threshold is
            // passed in as well, and the extra out value is discarded.
            if (info.UseFormula && info.Formula != null)
            {
                anchor = PobFormulaEvaluation.EvaluateToInt(info.Formula, GameValueContext.Instance, FormulaRoundingMode.Floor, info.Threshold, out _);
            }

            // A resource type missing from the dictionary fails the check. For example, with 50
            // gold, a greater-or-equal comparison and an anchor of 30, the result is true.
            return resource.TryGetValue(info.ResourceType, out int value) && value.CheckThreshold(info.ComparisonType, anchor);
        }
    }

    [Serializable]
    [APIUpdating.MovedFrom(true, null, "DALROVO.Runtime")]
    [AbilityComponentDoc(AbilityComponentDocCategory.Condition, "资源条件", "检查目标或 source 的资源是否达到阈值。", "适合要求金币、血样、关系值等资源达标后才允许触发。可分别对 target 和 source 判定，常用于消耗前置、富裕奖励或贫血保底类机制。")]
    public class ResourceConditionData : ConditionComponentData<ResourceCondition>
    {
        /// <summary>
        /// When both enable flags are off, the condition always passes.
        /// </summary>
        [field: SerializeField] public bool EnableTarget { get; private set; }
        [field: SerializeField] public ResourceConditionInfo TargetInfo { get; private set; }
        [field: SerializeField] public bool EnableSource { get; private set; }
        [field: SerializeField] public ResourceConditionInfo SourceInfo { get; private set; }  
    }

    [Serializable]
    [APIUpdating.MovedFrom(true, null, "DALROVO.Runtime")]
    public struct ResourceConditionInfo
    {
        /// <summary>
        /// A struct, so each side holds its own copy of these settings.
        /// </summary>
        [field: SerializeField, Tooltip("资源数量与阈值的比较方式。")]
        public ComparisonType ComparisonType { get; private set; }
        [field: SerializeField, Tooltip("要检查的资源类型。")]
        public ResourceType ResourceType { get; private set; }
        [field: SerializeField, Tooltip("启用后使用阈值公式计算比较值；关闭时使用固定阈值。")]
        public bool UseFormula { get; private set; }
        [field: SerializeField, Tooltip("用于计算资源阈值的公式。配置后会覆盖固定阈值。")]
        public FormulaAsset Formula { get; private set; }
        [field: SerializeField, Tooltip("未启用公式时使用的资源比较值。")]
        public int Threshold { get; private set; }
    }
}
