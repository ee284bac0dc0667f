/// <summary>
/// 抛射物状态类型枚举
/// </summary>
/// <remarks>
/// 定义抛射物系统中可修改的各种属性状态类型。
/// 包括伤害结算、碰撞行为、击退效果、销毁控制等核心属性。
/// 这些状态直接影响抛射物的行为和游戏表现。
/// </remarks>
public enum ProjectileStatType
{
    /// <summary>
    /// Projectile stats that can be modified, including damage, collision, knockback and despawn.
    /// </summary>
    ProjectileLevel,
    PenetrationAmount,
    ExtraSingleTargetDamageTimes,
    DamageVector,
    Critical,
    KnockBackStrength,
    KnockBackDuration,
    DespawnTime,
    DespawnDistance,
    ReflectTimes
}
