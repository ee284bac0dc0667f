using QFSW.QC;

namespace DALROVO
{
    /// <summary>
    /// Marks a Quantum Console argument as a weapon id.
    /// </summary>
    public sealed class WeaponNameAttribute : SuggestorTagAttribute
    {
        private readonly IQcSuggestorTag[] _tags = { new WeaponNameTag() };

        public override IQcSuggestorTag[] GetSuggestorTags() => _tags;
    }

    /// <summary>The tag carried by a <see cref="WeaponNameAttribute"/> argument.</summary>
    public readonly struct WeaponNameTag : IQcSuggestorTag
    {
    }
}
