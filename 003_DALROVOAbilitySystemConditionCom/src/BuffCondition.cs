/*
 * Passes an ability condition when buff stacks on the target and on the owning core meet two
 * separate per-buff requirement tables. Each table entry reads total stacks from the core's
 * BuffReceiver and finds a maximum stack count from live handlers or from configured buff data. It
 * then compares the stacks by range, by that maximum or by a fixed threshold, and And and Or
 * entries are combined into one result.
 */
using DALROVO;
using DALROVO.AbilitySystem;
using DALROVO.BuffSystem;
using DALROVO.CoreSystem;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.ConditionComponents
{
    public class ContainBuffCondition : ConditionComponent<BuffConditionData>
    {
        /// <summary>
        /// Target uses data.RequiredBuffs and self uses data.SelfRequiredBuffs. An empty table
        /// counts as passed, so leaving one table empty restricts only the other side.
        /// </summary>
        public override bool CheckCondition(Core target, object source)
        {
            var result = CheckBuffsCondition(target, data.RequiredBuffs);
            var selfResult = CheckBuffsCondition(core, data.SelfRequiredBuffs);
            return result && selfResult;
        }

        /// <summary>
        /// Entries marked And must all pass, and the method returns false at the first miss.
        /// Entries marked Or pass as a group when at least one passes, and the group only counts if
        /// some Or entry exists. Example: A(And) passes, B(Or) fails and C(Or) passes, which gives
        /// true; drop C and it gives false. The result does not depend on dictionary order.
        /// </summary>
        private bool CheckBuffsCondition(Core targetCore, Dictionary<BuffType, RequiryInfo> requiredBuffs)
        {
            if (requiredBuffs == null || requiredBuffs.Count == 0)
            {
                return true;
            }

            if (targetCore == null)
            {
                return false;
            }

            var buffReceiver = targetCore.GetCoreComponent<BuffReceiver>();
            if (buffReceiver == null)
            {
                return false;
            }

            bool hasOrSemantics = false;
            bool orMatched = false;

            foreach (var (buffType, requiry) in requiredBuffs)
            {
                buffReceiver.Buffs.TryGetValue(buffType, out var buffHandlers);
                int totalStacks = buffReceiver.GetTotalStacks(buffType);
                // Largest MaxStacks among handlers that are present and not released; it stays 0
                // when the buff is absent.
                int observedMaxStacks = 0;

                if (buffHandlers != null && buffHandlers.Count > 0)
                {
                    foreach (var handler in buffHandlers.Values)
                    {
                        if (handler == null || handler.IsReleased)
                        {
                            continue;
                        }

                        if (handler.MaxStacks > observedMaxStacks)
                        {
                            observedMaxStacks = handler.MaxStacks;
                        }
                    }
                }

                // With no live handler the maximum comes from configured buff data, which gives 0
                // when the buff type has no asset.
                if (observedMaxStacks <= 0)
                {
                    observedMaxStacks = ResolveConfiguredMaxStacks(buffType);
                }

                bool singleResult;
                // UseRange wins over UseMaxStacks, and StackThreshold is read only when both are
                // off. Bounds are clamped so min is at least 0 and max is at least min. With
                // UseMaxStacksAsUpper and a known maximum, the upper bound becomes that maximum
                // instead. Example: range 2..5 with an observed maximum of 3 gives 2..3; an
                // observed maximum of 1 gives 2..2.
                if (requiry.UseRange)
                {
                    int minStacks = Mathf.Max(0, requiry.RangeStacks.Min);
                    int maxStacks = Mathf.Max(minStacks, requiry.RangeStacks.Max);
                    int dynamicMax = requiry.UseMaxStacksAsUpper && observedMaxStacks > 0
                        ? Mathf.Max(minStacks, observedMaxStacks)
                        : maxStacks;
                    singleResult = totalStacks.CheckBetweenInclusive(minStacks, dynamicMax);
                }
                else if (requiry.UseMaxStacks)
                {
                    // With no known maximum the comparison has no value to compare against, so the
                    // entry fails.
                    if (observedMaxStacks <= 0)
                    {
                        singleResult = false;
                    }
                    else
                    {
                        singleResult = totalStacks.CheckThreshold(requiry.ComparisonType, observedMaxStacks);
                    }
                }
                else
                {
                    singleResult = totalStacks.CheckThreshold(requiry.ComparisonType, Mathf.Max(0, requiry.StackThreshold));
                }

                if (requiry.LogicMode == LogicMode.Or)
                {
                    hasOrSemantics = true;
                    if (singleResult)
                    {
                        orMatched = true;
                    }
                }
                else if (!singleResult)
                {
                    return false;
                }
            }

            if (hasOrSemantics && !orMatched)
            {
                return false;
            }

            return true;
        }

        /// <summary>
        /// Returns 0 when BuffByType has no entry or a null entry for the type. Otherwise it
        /// returns the configured MaxStacks, raised to 1 when that is 0 or less.
        /// </summary>
        private static int ResolveConfiguredMaxStacks(BuffType buffType)
        {
            if (!POBAssets.BuffByType.TryGetValue(buffType, out var buffData) || buffData == null)
            {
                return 0;
            }

            int configured = (int)buffData.GetBuffValue(BuffStatType.MaxStacks);
            return configured > 0 ? configured : 1;
        }
    }

    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Condition,
        "Buff 条件",
        "检查目标或自身是否拥有指定 Buff，以及层数是否满足要求。",
        "适合做流派联动、消耗层数前置或只对带特定状态的目标生效。可分别配置 target 与 self，两边条件会一起参与判定。")]
    public class BuffConditionData : ConditionComponentData<ContainBuffCondition>
    {
        [field: SerializeField, Tooltip("A dictionary to specify conditions for each buff type.")]
        public Dictionary<BuffType, RequiryInfo> RequiredBuffs { get; private set; } = new();
        [field: SerializeField, Tooltip("A dictionary to specify conditions for each buff type.")]
        public Dictionary<BuffType, RequiryInfo> SelfRequiredBuffs { get; private set; } = new();
    }

    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public struct RequiryInfo
    {
        [Tooltip("与其他条件组合方式，默认 AND")]
        public LogicMode LogicMode;

        [field: SerializeField, Tooltip("当启用时，使用闭区间 [MinStacks, MaxStacks] 判断，>= <=]")]
        public bool UseRange { get; private set; }
        [field: SerializeField, Tooltip("用最大层数做最大值")]
        public bool UseMaxStacksAsUpper { get; private set; }
        [field: SerializeField]
        public MinMaxInt RangeStacks { get; private set; }

        [field: SerializeField, Tooltip("ComparisonType")]
        public ComparisonType ComparisonType { get; private set; }
        [field: SerializeField, Tooltip("Instead of use StackThreshold")]
        public bool UseMaxStacks { get; private set; }
        [field: SerializeField]
        public int StackThreshold { get; private set; }
    }
}
