using QFSW.QC;

namespace DALROVO
{
    /// <summary>The tag carried by a <see cref="AchievementIdAttribute"/> argument.</summary>
    public readonly struct AchievementIdTag : IQcSuggestorTag
    {
    }
}
