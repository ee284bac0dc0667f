/*
 * Chooses how variant choices are set up for new or restored runs.
 */
namespace DALROVO.Utilities
{
    public enum BlueprintVariantRestorePolicy
    {
        NewRun,
        RestoreSavedChoices,
        RestoreLegacyNoVariants,
        RestoreDeterministicOnly
    }
}
