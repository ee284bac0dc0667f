using QFSW.QC;

namespace DALROVO
{
    /// <summary>
    /// Marks a Quantum Console argument as a pickup spawn id.
    /// </summary>
    public sealed class PickupSpawnIdAttribute : SuggestorTagAttribute
    {
        /// <summary>
        /// One shared tag array is returned on every call, so callers must not modify it.
        /// </summary>
        private readonly IQcSuggestorTag[] _tags = { new PickupSpawnIdTag() };

        public override IQcSuggestorTag[] GetSuggestorTags()
        {
            return _tags;
        }
    }
}
