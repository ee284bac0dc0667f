using QFSW.QC;

namespace DALROVO
{
    /// <summary>The tag carried by a <see cref="QuestEventNameAttribute"/> argument.</summary>
    public readonly struct QuestEventNameTag : IQcSuggestorTag
    {
    }
}
