/*
 * Two inspector-serializable achievement conditions keyed by difficulty. The second adds a minimum
 * difficulty and a minimum extra amount, and each is paired with an achievement id.
 */
using System;
using DALROVO;

/// <summary>
/// DifficultyType 条件：当玩家达到指定难度时触发成就
/// </summary>
[Serializable]
public struct DifficultyAchievement
{
    public DifficultyType Difficulty;
    public string AchievementId;
}

/// <summary>
/// IntDifficultyType 条件：在指定难度下，附加数值达到阈值时触发成就
/// </summary>
[Serializable]
public struct ExtraDifficultyAchievement
{
    public DifficultyType MinDifficulty;
    public int MinExtraAmount;
    public string AchievementId;
}
