namespace DALROVO.Extraction
{
    public partial class ExtractionRuntimeService
    {
        /// <summary>
        /// Commits a raid-scoped item action on the staged inventory; the character projection is
        /// refreshed only when items were added or removed.
        /// </summary>
        private bool TryCommitItemActionMutation(
            ExtractionProfileMutation mutation,
            ExtractionProfileSaveData profile,
            ExtractionRaidInventoryState stagedInventory,
            bool includesItemDelta)
        {
            return TryCommitItemActionMutation(mutation, profile, stagedInventory, true, includesItemDelta);
        }
    }
}
