namespace DALROVO.Extraction
{
    /// <summary>
    /// Checks a definition's main-game requirements: a shared unlock at a level and a shared
    /// talent, each only when named.
    /// </summary>
    internal static class ExtractionSharedRequirements
    {
        public static bool AreMet(IExtractionMetaProgressProvider metaProgress, string unlockId, int unlockLevel, string talentId)
        {
            bool unlockMet = string.IsNullOrEmpty(unlockId) ||
                             (metaProgress != null && metaProgress.GetSharedUnlockLevel(unlockId) >= unlockLevel);
            bool talentMet = string.IsNullOrEmpty(talentId) ||
                             (metaProgress != null && metaProgress.HasSharedTalent(talentId));
            return unlockMet && talentMet;
        }
    }
}
