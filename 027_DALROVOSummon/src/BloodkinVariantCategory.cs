namespace DALROVO.Summon;

/// <summary>
/// 血裔品类（跨变种共享的身份基底）。
/// </summary>
public enum BloodkinVariantCategory
{
    /// <summary>
    /// Stored as integers, so keep the existing values when adding tiers.
    /// </summary>
    Normal = 0,
    Elite = 1,
    Boss = 2
}
