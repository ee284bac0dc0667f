using QFSW.QC;

namespace DALROVO
{
    /// <summary>
    /// Marks a Quantum Console argument as a targeted ability id or player ability name.
    /// </summary>
    public sealed class ConsoleAbilityNameAttribute : SuggestorTagAttribute
    {
        /// <summary>
        /// The tag array is built once per attribute instance and shared by every call, so it must
        /// stay unmodified.
        /// </summary>
        private readonly IQcSuggestorTag[] _tags = { new ConsoleAbilityNameTag() };

        public override IQcSuggestorTag[] GetSuggestorTags()
        {
            return _tags;
        }
    }
}
