/// <summary>
/// 角色属性类型枚举
/// </summary>
public enum StatType
{
    /// <summary>
    /// Where these values are held in Unity-serialized fields, they are stored as integers.
    /// Reordering or inserting stats here would shift the meaning of saved values.
    /// </summary>
    Health,
    Poise,
    BloodEnergy,
    StaminaRecovery,
    WeakStaminaRecoveryPercent,
    AttackDamage,
    AbilityPower,
    Armor,
    ArmorPenetrationPercent,
    MagicResistPercent,
    CriticalChancePercent,
    CriticalDamagePercent,
    DamageIncreasePercent,
    DamageReducePercent,
    HasteVectorPercent,
    MovementVectorPercent,
    AttackSpeedVectorPercent,
    Shield,
    LifeStealPercent,
    ShieldDissolve,
    ResourceVectorPercent,
    PurchaseVectorPercent,
    Luck,
}
