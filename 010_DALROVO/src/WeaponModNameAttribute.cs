using QFSW.QC;

namespace DALROVO
{
    /// <summary>
    /// Marks a Quantum Console argument as a weapon forge or affix id.
    /// </summary>
    public sealed class WeaponModNameAttribute : SuggestorTagAttribute
    {
        private readonly IQcSuggestorTag[] _tags = { new WeaponModNameTag() };

        public override IQcSuggestorTag[] GetSuggestorTags() => _tags;
    }

    /// <summary>The tag carried by a <see cref="WeaponModNameAttribute"/> argument.</summary>
    public readonly struct WeaponModNameTag : IQcSuggestorTag
    {
    }
}
