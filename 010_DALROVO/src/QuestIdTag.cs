using QFSW.QC;

namespace DALROVO
{
    /// <summary>The tag carried by a <see cref="QuestIdAttribute"/> argument.</summary>
    public readonly struct QuestIdTag : IQcSuggestorTag
    {
    }
}
