namespace TelnoLio.Achievement
{
    /// <summary>
    /// Locked until every condition is met; Unlocked once it is; Displayed after the unlock has
    /// been shown. Completed and Claimed are the other spellings of the last two.
    /// </summary>
    public enum AchievementState
    {
        Locked,
        Unlocked,
        Displayed,

        Completed = Unlocked,
        Claimed = Displayed
    }
}
