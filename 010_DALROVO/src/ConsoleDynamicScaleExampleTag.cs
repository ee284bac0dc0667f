using QFSW.QC;

namespace DALROVO
{
    /// <summary>The tag carried by a <see cref="ConsoleDynamicScaleExampleAttribute"/> argument.</summary>
    public readonly struct ConsoleDynamicScaleExampleTag : IQcSuggestorTag
    {
    }
}
