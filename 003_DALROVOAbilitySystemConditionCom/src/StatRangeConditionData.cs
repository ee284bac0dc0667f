/*
 * Holds the serialized settings that StatRangeCondition reads: which core to inspect, whether to
 * read one stat or a formula, whether to use current or maximum values, and the optional bounds.
 * Defaults read the ability owner's maximum AttackDamage with both bounds off, so a freshly added
 * condition passes whenever that stat can be read. Both bounds are inclusive unless their include
 * flag is cleared.
 */
using System;
using DALROVO.Weapons;
using UnityEngine;
using TelnoLio.Formula;

namespace DALROVO.AbilitySystem.ConditionComponents
{
    /// <summary>
    /// 选择当前 Condition 读取哪个逻辑有效载体。
    /// </summary>
    public enum StatRangeSubject
    {
        AbilityOwner,
        EffectTarget,
        TriggerSource
    }

    public enum StatRangeValueSource
    {
        /// <summary>
        /// SingleStat reads StatType directly; Formula evaluates the Formula asset and ignores
        /// StatType.
        /// </summary>
        SingleStat,
        Formula
    }

    /// <summary>
    /// 选择本次区间判断使用属性最大值还是当前值。
    /// </summary>
    public enum StatRangeValueMode
    {
        /// <summary>
        /// Applies both to single-stat reads and to every stat the formula asks for.
        /// </summary>
        Max,
        Current
    }

    [Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Condition,
        "属性区间条件",
        "检查指定对象的属性值是否落在配置区间内。",
        "适合按玩家攻击力、法强、生命等属性分档触发不同视觉、子弹替换或反馈。默认读取 AbilityOwner 的 AttackDamage 最大值；可改为 target 或 trigger source，并可选择当前值或最大值。Formula 模式可把选中对象的多个属性相加或加权后再判断，例如 AttackDamage + AbilityPower > 100；公式里的 Stat 跟随读取对象，并按 ValueMode 返回当前值或最大值，Resource 和 Buff 读取 AbilityOwner，WeaponRarityFactor、EnhancementLevel、CardCount 使用默认值。区间上下限可分别启用，边界支持包含或不包含；未把该 Condition 配到 Ability 上时不会影响任何现有逻辑。")]
    public class StatRangeConditionData : ConditionComponentData<StatRangeCondition>
    {
        [field: SerializeField] public StatRangeSubject Subject { get; private set; } = StatRangeSubject.AbilityOwner;
        [field: SerializeField] public StatRangeValueSource ValueSource { get; private set; } = StatRangeValueSource.SingleStat;
        [field: SerializeField] public StatRangeValueMode ValueMode { get; private set; } = StatRangeValueMode.Max;

        [field: SerializeField]
        [field: Tooltip("Formula 模式下，CurrentStat provider 会读取所选对象，并按 ValueMode 返回当前值或最大值；Resource/Buff 读取 AbilityOwner；WeaponRarityFactor、EnhancementLevel、CardCount 使用默认值。")]
        public FormulaAsset Formula { get; private set; }
        /// <summary>
        /// Only consulted in SingleStat mode.
        /// </summary>
        [field: SerializeField] public StatType StatType { get; private set; } = StatType.AttackDamage;
        /// <summary>
        /// Each bound has its own enable flag; MinValue and IncludeMinValue have no effect while
        /// UseMinValue is off, and likewise for the maximum.
        /// </summary>
        [field: SerializeField] public bool UseMinValue { get; private set; }
        [field: SerializeField] public float MinValue { get; private set; }
        [field: SerializeField] public bool IncludeMinValue { get; private set; } = true;
        [field: SerializeField] public bool UseMaxValue { get; private set; }
        [field: SerializeField] public float MaxValue { get; private set; }
        [field: SerializeField] public bool IncludeMaxValue { get; private set; } = true;

        private bool IsSingleStatValueSource => ValueSource == StatRangeValueSource.SingleStat;
        private bool IsFormulaValueSource => ValueSource == StatRangeValueSource.Formula;
    }
}
