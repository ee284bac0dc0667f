using QFSW.QC;

namespace DALROVO
{
    /// <summary>The tag carried by a <see cref="ConsoleAbilityRemoveKeyAttribute"/> argument.</summary>
    public readonly struct ConsoleAbilityRemoveKeyTag : IQcSuggestorTag
    {
    }
}
