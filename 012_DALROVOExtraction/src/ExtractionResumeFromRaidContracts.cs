/*
 * Public enums for resuming from a raid: the decision kind taken, and a separate value giving the
 * reason for a fallback.
 */
namespace DALROVO.Extraction
{
    public enum ExtractionResumeDecisionKind
    {
        Base = 0,
        ContinueActiveRaid = 1,
        FallbackToBase = 2,
    }

    // UIや復帰処理はこのpublic材料からactive raid継続かBase fallbackかを識別する。
    public enum ExtractionResumeFallbackReason
    {
        None = 0,
        ActiveRaidMapUnavailable = 1,
        RaidRouteUnavailable = 2,
        ActiveRaidInventoryUnavailable = 3,
    }
}
