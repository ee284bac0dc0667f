/*
 * Six rebuild error codes with explicit values 0 to 5; None is 0.
 */
namespace DALROVO
{
    public enum EndlessCompanionRebuildError
    {
        None = 0,
        InvalidLevelSave = 1,
        InvalidManifest = 2,
        MissingShadowPayload = 3,
        ShadowCommitMismatch = 4,
        CompanionNotReconstructable = 5,
    }
}
