using QFSW.QC;

namespace DALROVO
{
    /// <summary>The tag carried by a <see cref="AcceptanceSmokeIdAttribute"/> argument.</summary>
    public readonly struct AcceptanceSmokeIdTag : IQcSuggestorTag
    {
    }
}
