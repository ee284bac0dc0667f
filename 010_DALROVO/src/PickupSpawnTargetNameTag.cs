using QFSW.QC;

namespace DALROVO
{
    /// <summary>The tag of an argument that names a pickup spawn target.</summary>
    public readonly struct PickupSpawnTargetNameTag : IQcSuggestorTag
    {
    }
}
