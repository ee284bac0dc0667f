using QFSW.QC;

namespace DALROVO
{
    /// <summary>The tag carried by a <see cref="NpcNameAttribute"/> argument.</summary>
    public readonly struct NpcNameTag : IQcSuggestorTag
    {
    }
}
