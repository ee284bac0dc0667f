using QFSW.QC;

namespace DALROVO
{
    /// <summary>The tag carried by a <see cref="ConsoleAbilityNameAttribute"/> argument.</summary>
    public readonly struct ConsoleAbilityNameTag : IQcSuggestorTag
    {
    }
}
