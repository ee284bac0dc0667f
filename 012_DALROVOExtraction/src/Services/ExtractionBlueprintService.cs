/*
 * Checks a profile's learned blueprints for an id; a null profile or list, or an empty id, reads
 * as not learned.
 */
namespace DALROVO.Extraction
{
    public static class ExtractionBlueprintService
    {
        public static bool IsBlueprintUnlocked(ExtractionProfileSaveData profile, string blueprintId)
        {
            return profile?.Blueprints != null && !string.IsNullOrEmpty(blueprintId) && profile.Blueprints.Contains(blueprintId);
        }
    }
}
