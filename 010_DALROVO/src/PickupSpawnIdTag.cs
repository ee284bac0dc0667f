using QFSW.QC;

namespace DALROVO
{
    /// <summary>The tag carried by a <see cref="PickupSpawnIdAttribute"/> argument.</summary>
    public readonly struct PickupSpawnIdTag : IQcSuggestorTag
    {
    }
}
