using QFSW.QC;

namespace DALROVO
{
    /// <summary>The tag carried by a <see cref="ScreenEffectNameAttribute"/> argument.</summary>
    public readonly struct ScreenEffectNameTag : IQcSuggestorTag
    {
    }
}
