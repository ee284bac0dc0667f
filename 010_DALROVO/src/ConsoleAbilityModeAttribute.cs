using QFSW.QC;

namespace DALROVO
{
    /// <summary>
    /// Marks a Quantum Console argument as a console ability mode.
    /// </summary>
    public sealed class ConsoleAbilityModeAttribute : SuggestorTagAttribute
    {
        /// <summary>
        /// The same tag array is returned on every call, so callers must not modify it.
        /// </summary>
        private readonly IQcSuggestorTag[] _tags = { new ConsoleAbilityModeTag() };

        public override IQcSuggestorTag[] GetSuggestorTags()
        {
            return _tags;
        }
    }
}
