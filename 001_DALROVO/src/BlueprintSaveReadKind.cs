/*
 * Classifies a blueprint save read: legacy, Bp2, future unsupported, or invalid.
 */
namespace DALROVO
{
    public enum BlueprintSaveReadKind
    {
        Legacy,
        Bp2,
        FutureUnsupported,
        Invalid,
    }
}
