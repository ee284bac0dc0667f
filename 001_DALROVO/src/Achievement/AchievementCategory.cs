namespace TelnoLio.Achievement
{
    /// <summary>The groups the achievement panel filters by, in the panel's option order.</summary>
    public enum AchievementCategory
    {
        Combat,
        Progress,
        Challenge,
        Gacha,
        Crafting
    }
}
