using QFSW.QC;

namespace DALROVO
{
    /// <summary>
    /// Marks a Quantum Console argument as an id of the given kind; suggestors read the kind from
    /// the <see cref="POBConsoleIdTag"/> it carries.
    /// </summary>
    public sealed class POBConsoleIdAttribute : SuggestorTagAttribute
    {
        private readonly IQcSuggestorTag[] _tags;

        public POBConsoleIdAttribute(POBConsoleIdKind kind)
        {
            _tags = new IQcSuggestorTag[] { new POBConsoleIdTag(kind) };
        }

        public override IQcSuggestorTag[] GetSuggestorTags() => _tags;
    }

    /// <summary>The tag carried by a <see cref="POBConsoleIdAttribute"/> argument.</summary>
    public readonly struct POBConsoleIdTag : IQcSuggestorTag
    {
        public POBConsoleIdTag(POBConsoleIdKind kind) => Kind = kind;

        public POBConsoleIdKind Kind { get; }
    }
}
