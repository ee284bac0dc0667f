using QFSW.QC;

namespace DALROVO
{
    /// <summary>The tag carried by a <see cref="EntityNameAttribute"/> argument.</summary>
    public readonly struct EntityNameTag : IQcSuggestorTag
    {
    }
}
