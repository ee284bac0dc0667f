/// <summary>
/// 仇恨来源类型枚举
/// </summary>
public enum ThreatType
{
    /// <summary>
    /// The kinds of source that generate threat.
    /// </summary>
    Damage,
    Heal,
    Taunt,
    Aura,
}
