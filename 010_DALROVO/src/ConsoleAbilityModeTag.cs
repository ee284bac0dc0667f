using QFSW.QC;

namespace DALROVO
{
    /// <summary>The tag carried by a <see cref="ConsoleAbilityModeAttribute"/> argument.</summary>
    public readonly struct ConsoleAbilityModeTag : IQcSuggestorTag
    {
    }
}
