namespace DALROVO.Extraction
{
    /// <summary>
    /// The main game's progress that gates Extraction content (offers, recipes, facilities,
    /// treatments) through their RequiredSharedUnlockId/Level and RequiredSharedTalentId.
    /// </summary>
    public interface IExtractionMetaProgressProvider
    {
        int GetSharedUnlockLevel(string unlockId);

        bool HasSharedTalent(string talentId);
    }
}
