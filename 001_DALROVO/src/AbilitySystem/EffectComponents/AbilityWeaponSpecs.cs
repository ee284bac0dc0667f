/*
 * Turns a source value into the final number an ability effect uses. It either multiplies the
 * value by a ratio or evaluates a formula asset, and then optionally clamps the result between a
 * minimum and a maximum. AbilityStatCalculationData holds the inspector settings.
 * AbilityStatCalculationUtility picks which Core to read (ability owner, effect target or trigger
 * source), reads the current or max value of a stat, computes the result and writes it into a
 * DamageInfo. AbilityFormulaValueContext feeds formulas: resources and buff stacks come from the
 * owner's Core, stats from the source Core. BuffAbleInfo separately decides how many buff stacks
 * to add.
 */
using DALROVO.AbilitySystem.TriggerComponents;
using DALROVO.CoreSystem;
using DALROVO.Projectiles;
using DALROVO.Utilities;
using UnityEngine;
using TelnoLio.Formula;

namespace DALROVO.AbilitySystem.EffectComponents
{
    /// <summary>
    /// Calculate itself never reads SourceSubject or SourceStatType; it receives the already-read
    /// source value as a parameter and uses the remaining fields.
    /// </summary>
    [System.Serializable]
    public sealed class AbilityStatCalculationData
    {
        [field: SerializeField]
        [field: Tooltip("选择读取属性的对象：AbilityOwner、EffectTarget 或 TriggerSource。")]
        public AbilityStatSubject SourceSubject { get; private set; }

        [field: SerializeField]
        [field: Tooltip("读取来源属性的当前值或最大值。")]
        public DerivedStatSourceValueMode SourceValueMode { get; private set; }

        [field: SerializeField]
        [field: Tooltip("从来源对象读取的属性类型。")]
        public StatType SourceStatType { get; private set; } = StatType.AbilityPower;

        /// <summary>
        /// Example: a source AbilityPower of 50 with Ratio 0.8 gives 40 before clamping.
        /// </summary>
        [field: SerializeField]
        [field: Tooltip("Ratio 模式下使用：最终值 = 来源属性值 x 换算倍率。")]
        public float Ratio { get; private set; } = 1f;

        [field: SerializeField]
        [field: Tooltip("Ratio 使用来源属性乘以换算倍率；Formula 使用公式直接计算结果。")]
        public AbilityStatCalculationMode CalculationMode { get; private set; }

        /// <summary>
        /// In Formula mode the incoming source value is ignored entirely; only the formula result
        /// is clamped.
        /// </summary>
        [field: SerializeField]
        [field: Tooltip("公式模式下使用的公式；结果会继续受最小值和最大值限制。")]
        public FormulaAsset Formula { get; private set; }

        [field: SerializeField]
        [field: Tooltip("启用后会把计算结果限制为不低于最小值。")]
        public bool UseMinValue { get; private set; }

        [field: SerializeField]
        [field: Tooltip("计算结果允许的最低值。")]
        public float MinValue { get; private set; }

        [field: SerializeField]
        [field: Tooltip("启用后会把计算结果限制为不高于最大值。")]
        public bool UseMaxValue { get; private set; }

        [field: SerializeField]
        [field: Tooltip("计算结果允许的最高值。")]
        public float MaxValue { get; private set; }

        private bool IsRatioMode => CalculationMode == AbilityStatCalculationMode.Ratio;
        private bool IsFormulaMode => CalculationMode == AbilityStatCalculationMode.Formula;
    }

    /// <summary>
    /// Reads resources and buff stacks from the ability owner's Core and stats from the source
    /// Core, using the configured current/max mode. Every lookup returns 0 when the Core or the
    /// needed component is absent.
    /// </summary>
    public sealed class AbilityFormulaValueContext : IValueContext, IPobFormulaValueContext
    {
        private readonly Core abilityOwnerCore;
        private readonly Core sourceCore;
        private readonly DerivedStatSourceValueMode sourceValueMode;

        public AbilityFormulaValueContext(Core abilityOwnerCore, Core sourceCore, DerivedStatSourceValueMode sourceValueMode)
        {
            this.abilityOwnerCore = abilityOwnerCore;
            this.sourceCore = sourceCore;
            this.sourceValueMode = sourceValueMode;
        }

        public int TotalRoomCount => POBSceneManager.TotalRoomCount;
        public int LevelRoomCount => POBSceneManager.LevelRoomCount;
        public float ExtraDifficultyAmount => DifficultyPanel.CurrentDifficultyAmount;
        public float Coin => GetResource(ResourceType.Coin);
        /// <summary>
        /// These three values are fixed in this context and do not depend on either Core.
        /// </summary>
        public float WeaponRarityFactor => 1f;
        public float EnhancementLevel => 0f;
        public int CardCount => 0;

        public float GetResource(ResourceType type)
        {
            if (!TryGetAbilityOwnerComponent(out PlayerInventory inventory))
            {
                return 0f;
            }

            // A resource type that has no entry in the inventory reads as 0.
            return inventory.ResourceInventory.CurrentResources.TryGetValue(type, out var value) ? value : 0f;
        }

        public int GetBuffStacks(BuffType type)
        {
            return TryGetAbilityOwnerComponent(out BuffReceiver buffReceiver)
                ? buffReceiver.GetTotalStacks(type)
                : 0;
        }

        /// <summary>
        /// Casts the integer id straight to the enum and delegates to the typed overload.
        /// </summary>
        public int GetBuffStacks(int type)
        {
            return GetBuffStacks((BuffType)type);
        }

        public float GetStat(StatType type)
        {
            // Uses the Core's implicit bool conversion, so a missing source Core yields 0 rather
            // than throwing.
            if (!sourceCore || !sourceCore.TryGetCoreComponent(out Stats stats))
            {
                return 0f;
            }

            return AbilityStatCalculationUtility.TryReadStat(stats, type, sourceValueMode, out var value) ? value : 0f;
        }

        public float GetStat(int type)
        {
            return GetStat((StatType)type);
        }

        private bool TryGetAbilityOwnerComponent<T>(out T component) where T : CoreComponent
        {
            component = null;
            // The out value is set to null first so that it is defined on every path; the
            // component itself is also truth-checked after it is found.
            return abilityOwnerCore && abilityOwnerCore.TryGetCoreComponent(out component) && component;
        }
    }

    public static class AbilityStatCalculationUtility
    {
        public static bool TryResolveSubject(
            Core abilityOwnerCore,
            Core effectTargetCore,
            Core triggerSourceCore,
            AbilityStatSubject subject,
            out Core subjectCore)
        {
            // Any subject not listed resolves to null.
            subjectCore = subject switch
            {
                AbilityStatSubject.AbilityOwner => abilityOwnerCore,
                AbilityStatSubject.EffectTarget => effectTargetCore,
                AbilityStatSubject.TriggerSource => triggerSourceCore,
                _ => null
            };

            // Converts the Core to bool, so an unknown subject or a missing Core returns false.
            return subjectCore;
        }

        public static bool TryReadStat(
            Stats stats,
            StatType statType,
            DerivedStatSourceValueMode valueMode,
            out float value)
        {
            value = 0f;
            if (!stats)
            {
                return false;
            }

            var stat = stats.GetStat(statType);
            // Any mode other than Current reads MaxValue.
            value = valueMode == DerivedStatSourceValueMode.Current ? stat.CurrentValue : stat.MaxValue;
            return true;
        }

        public static bool TryReadStat(
            Core abilityOwnerCore,
            Core effectTargetCore,
            Core triggerSourceCore,
            AbilityStatSubject subject,
            StatType statType,
            DerivedStatSourceValueMode valueMode,
            out float value)
        {
            value = 0f;
            // The && chain short-circuits at the first failure, and value keeps the 0 set above.
            return TryResolveSubject(abilityOwnerCore, effectTargetCore, triggerSourceCore, subject, out Core subjectCore)
                && subjectCore.TryGetCoreComponent(out Stats stats)
                && TryReadStat(stats, statType, valueMode, out value);
        }

        public static float Calculate(
            float sourceValue,
            AbilityStatCalculationData calculation,
            Core abilityOwnerCore,
            Core sourceCore)
        {
            // With no calculation settings, the source value passes through unchanged.
            if (calculation == null)
            {
                return sourceValue;
            }

            if (calculation.CalculationMode == AbilityStatCalculationMode.Formula)
            {
                float calculatedValue = 0f;
                // With no formula assigned the result starts at 0 and is still clamped. Example:
                // UseMinValue with MinValue 5 returns 5.
                if (calculation.Formula)
                {
                    // Evaluation falls back to 0, and the evaluation report is discarded.
                    calculatedValue = PobFormulaEvaluation.EvaluateOrDefault(
                        calculation.Formula,
                        new AbilityFormulaValueContext(abilityOwnerCore, sourceCore, calculation.SourceValueMode),
                        0f,
                        out FormulaEvaluationReport _);
                }

                return Clamp(calculatedValue, calculation.UseMinValue, calculation.MinValue, calculation.UseMaxValue, calculation.MaxValue);
            }

            // Every mode other than Formula takes the ratio path.
            return Calculate(
                sourceValue,
                calculation.Ratio,
                calculation.UseMinValue,
                calculation.MinValue,
                calculation.UseMaxValue,
                calculation.MaxValue);
        }

        public static float Calculate(
            float sourceValue,
            float ratio,
            bool useMinValue,
            float minValue,
            bool useMaxValue,
            float maxValue)
        {
            // Example: 120 × 0.5 = 60; with UseMaxValue and MaxValue 50 the result is 50.
            return Clamp(sourceValue * ratio, useMinValue, minValue, useMaxValue, maxValue);
        }

        /// <summary>
        /// Add reads the value already stored in damageInfo for valueType and adds the calculated
        /// value to it. The updated copy returned by WithValue is what callers receive.
        /// </summary>
        public static DamageInfo ApplyDamageValue(
            DamageInfo damageInfo,
            DamageInfoValueType valueType,
            AbilityDamageValueWriteMode writeMode,
            float calculatedValue)
        {
            // Unknown write modes behave like Set.
            float value = writeMode switch
            {
                AbilityDamageValueWriteMode.Add => damageInfo.GetValue(valueType) + calculatedValue,
                AbilityDamageValueWriteMode.Set => calculatedValue,
                _ => calculatedValue
            };

            return damageInfo.WithValue(valueType, value);
        }

        /// <summary>
        /// The minimum is applied before the maximum, so when both are enabled and MinValue &gt;
        /// MaxValue the maximum wins. Example: value 3, min 10, max 5 becomes 10 and then 5.
        /// </summary>
        private static float Clamp(float value, bool useMinValue, float minValue, bool useMaxValue, float maxValue)
        {
            if (useMinValue && value < minValue)
            {
                value = minValue;
            }

            if (useMaxValue && value > maxValue)
            {
                value = maxValue;
            }

            return value;
        }
    }

    /// <summary>
    /// Stack count precedence: UseMaxStacks first, then Formula, then the fixed Stacks.
    /// </summary>
    [System.Serializable]
    public struct BuffAbleInfo
    {
        [field: SerializeField]
        [field: Tooltip("启用后使用 Buff Handler 可用的最大层数。")]
        public bool UseMaxStacks { get; private set; }

        [field: SerializeField]
        [field: Tooltip("用于计算要添加的层数；配置后会覆盖固定层数。")]
        public FormulaAsset Formula { get; private set; }

        [field: SerializeField]
        [field: Tooltip("未使用最大层数且未配置公式时添加的固定层数。")]
        public int Stacks { get; private set; }

        private bool Hide => Formula || UseMaxStacks;

        public int GetEffectiveStacks(DALROVO.BuffSystem.BuffData buffData)
        {
            if (UseMaxStacks)
            {
                // The buff's MaxStacks value is truncated toward zero when cast to int.
                return (int)buffData.GetBuffValue(BuffStatType.MaxStacks);
            }

            if (!Formula)
            {
                return Stacks;
            }

            // The formula uses the global GameValueContext, not any ability Core, and Stacks is
            // passed as the fallback value.
            return PobFormulaEvaluation.EvaluateToInt(Formula, GameValueContext.Instance, default(FormulaRoundingMode), Stacks, out FormulaEvaluationReport _);
        }

        /// <summary>
        /// BuffAbleInfo is a struct, so this changes only the instance it is called on, not any
        /// other copy.
        /// </summary>
        public void SetStacks(int stacks)
        {
            Stacks = stacks;
        }
    }
}
