namespace DALROVO.Extraction
{
    /// <summary>
    /// No main-game progress: every shared unlock is at level 0 and no talent is owned, so only
    /// ungated content is available.
    /// </summary>
    public sealed class ExtractionNoOpMetaProgressProvider : IExtractionMetaProgressProvider
    {
        public int GetSharedUnlockLevel(string unlockId)
        {
            return 0;
        }

        public bool HasSharedTalent(string talentId)
        {
            return false;
        }
    }
}
