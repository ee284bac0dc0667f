using QFSW.QC;

namespace DALROVO
{
    /// <summary>The tag carried by a <see cref="DroneBlueprintNameAttribute"/> argument.</summary>
    public readonly struct DroneBlueprintNameTag : IQcSuggestorTag
    {
    }
}
