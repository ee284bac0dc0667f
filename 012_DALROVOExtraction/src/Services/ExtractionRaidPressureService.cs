/*
 * All times are seconds since StartedAtUnixSeconds, and the deadline is the duration plus the
 * content's extension seconds. CanStartExtraction checks, in order: the point's map, single use,
 * the opening time, then the deadline or an emergency override. CanCompleteExtraction checks the
 * start conditions at the channel's start time rather than now.
 */
using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// The raid clock: time played, time left (with deadline extensions), when extraction points
    /// may be used, and when an overrun raid fails. An emergency override lets a point be used
    /// after the deadline when the map or the point allows emergency extraction.
    /// </summary>
    public static class ExtractionRaidPressureService
    {
        public static long GetElapsedSeconds(ExtractionRaidSession raid, long currentUnixSeconds)
        {
            // A current time before the start counts as 0 elapsed.
            return raid == null ? 0 : Math.Max(0, currentUnixSeconds - raid.StartedAtUnixSeconds);
        }

        public static int GetRemainingSeconds(ExtractionRaidSession raid, long currentUnixSeconds)
        {
            if (raid == null)
            {
                return 0;
            }

            // Worked example: duration 600, extension 120 and 700 elapsed leave 20. Past the
            // deadline the difference is negative and is clamped to 0.
            long remaining = GetDeadlineSeconds(raid) - GetElapsedSeconds(raid, currentUnixSeconds);
            return (int)Math.Clamp(remaining, 0, int.MaxValue);
        }

        public static bool CanStartExtraction(ExtractionRaidSession raid, ExtractionPointDefinition point, long currentUnixSeconds, bool hasEmergencyOverride)
        {
            if (raid == null || point == null || !point.IsValid ||
                (!string.IsNullOrEmpty(point.MapId) && point.MapId != raid.MapId))
            {
                return false;
            }

            raid.EnsureInitialized();
            if (point.SingleUse && raid.Content.UsedExtractionPointIds.Contains(point.PointId))
            {
                return false;
            }

            long elapsed = GetElapsedSeconds(raid, currentUnixSeconds);
            // DefaultOpen points skip the opening time. Otherwise a runtime state's effective
            // opening time overrides the definition's.
            if (!point.DefaultOpen && elapsed < GetOpenAtElapsedSeconds(raid, point))
            {
                return false;
            }

            // Reaching the deadline exactly still counts as in time.
            return elapsed <= GetDeadlineSeconds(raid) || CanUseEmergency(raid, point, hasEmergencyOverride);
        }

        /// <summary>
        /// The channel that began at startedAtUnixSeconds has run its full time, and the point
        /// was usable when it began.
        /// </summary>
        public static bool CanCompleteExtraction(ExtractionRaidSession raid, ExtractionPointDefinition point, long startedAtUnixSeconds, long currentUnixSeconds, bool hasEmergencyOverride)
        {
            return point != null &&
                   currentUnixSeconds >= startedAtUnixSeconds &&
                   currentUnixSeconds - startedAtUnixSeconds >= Math.Max(0, point.ChannelSeconds) &&
                   CanStartExtraction(raid, point, startedAtUnixSeconds, hasEmergencyOverride);
        }

        public static bool ShouldFailForTimeout(ExtractionRaidSession raid, long currentUnixSeconds, int graceSeconds)
        {
            // A duration of 0 never times out. For duration 600 and grace 30, the raid fails from
            // 631 elapsed seconds, or later when extensions are added.
            return raid != null && raid.DurationSeconds > 0 &&
                   GetElapsedSeconds(raid, currentUnixSeconds) > GetDeadlineSeconds(raid) + Math.Max(0, graceSeconds);
        }

        internal static long GetDeadlineSeconds(ExtractionRaidSession raid)
        {
            // The raid itself must not be null here; missing content adds no extension.
            return (long)raid.DurationSeconds + (raid.Content?.DeadlineExtensionSeconds ?? 0);
        }

        internal static long GetOpenAtElapsedSeconds(ExtractionRaidSession raid, ExtractionPointDefinition point)
        {
            return raid.TryGetExtractionPointRuntimeState(point.PointId, out ExtractionPointRuntimeState state)
                ? state.EffectiveOpenAtElapsedSeconds
                : point.OpenAtElapsedSeconds;
        }

        private static bool CanUseEmergency(ExtractionRaidSession raid, ExtractionPointDefinition point, bool hasEmergencyOverride)
        {
            return hasEmergencyOverride && (raid.AllowEmergencyExtraction || point.AllowEmergencyExtractionOverride);
        }
    }
}
