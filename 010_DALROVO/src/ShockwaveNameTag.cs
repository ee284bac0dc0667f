using QFSW.QC;

namespace DALROVO
{
    /// <summary>The tag carried by a <see cref="ShockwaveNameAttribute"/> argument.</summary>
    public readonly struct ShockwaveNameTag : IQcSuggestorTag
    {
    }
}
