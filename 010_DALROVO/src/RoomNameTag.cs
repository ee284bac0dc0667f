using QFSW.QC;

namespace DALROVO
{
    /// <summary>The tag carried by a <see cref="RoomNameAttribute"/> argument.</summary>
    public readonly struct RoomNameTag : IQcSuggestorTag
    {
    }
}
