/// <summary>
/// Buff状态类型枚举
/// </summary>
/// <remarks>
/// 定义Buff系统中可修改的各种属性状态类型。
/// 包括持续时间、最大叠加数、伤害相关属性、触发机制等。
/// 这些状态决定了Buff的行为和效果。
/// 例如：持续时间、伤害数值、触发间隔、生命值偷取等。
/// </remarks>
public enum BuffStatType
{
    /// <summary>
    /// Buff stats that can be modified, as opposed to character StatType values.
    /// </summary>
    Duration,
    MaxStacks,
    DamageAmount,
    DamageVector,
    CriticalChance,
    TimePerTick,
    DamageIncreasePerTick,
    Haste,
    LifeStealPercent,
    CurrentHealthPercent,
    MaxHealthPercent
}
