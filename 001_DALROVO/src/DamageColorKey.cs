/*
 * Value-type key that pairs a damage type with a critical flag, so each pair can be matched
 * exactly in equality checks and hash-based lookups.
 */
using System;
using DALROVO;

/// <summary>
/// DamageType + Critical 조합 키.
/// </summary>
[Serializable]
public struct DamageColorKey : IEquatable<DamageColorKey>
{
    public DamageType DamageType;
    public bool Critical;

    public void SetData(DamageType damageType, bool critical)
    {
        DamageType = damageType;
        Critical = critical;
    }

    public bool Equals(DamageColorKey other)
        => DamageType == other.DamageType && Critical == other.Critical;

    public override bool Equals(object obj)
        => obj is DamageColorKey k && Equals(k);

    /// <summary>
    /// Hashes the enum's int value with the flag, so keys that are equal also hash the same.
    /// </summary>
    public override int GetHashCode()
        => HashCode.Combine((int)DamageType, Critical);
}
