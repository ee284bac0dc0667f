/// <summary>
/// 武器属性类型枚举
/// </summary>
public enum WeaponStatType
{
    /// <summary>
    /// In Unity-serialized fields these are stored as integers, so append new stats rather than
    /// reorder.
    /// </summary>
    MaxMagazine,
    ReloadMagazine,
    ChargeDamageVector,
    AccurateChargeDamageVector,
    ParryDamageVector,
    BlockDamageVector,
    ExecuteDamageVector,
}
