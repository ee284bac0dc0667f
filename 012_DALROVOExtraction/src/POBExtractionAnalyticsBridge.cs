/*
 * Subscribes at startup to ExtractionEvents.OnRaidEnded and reports each ended raid to
 * POBRunAnalyticsTracker as a termination fact. The settlement report's success flag and reason
 * string are translated into win, loss, abandon or unknown.
 */
using System;
using DALROVO;
using UnityEngine;

namespace DALROVO.Extraction
{
    /// <summary>
    /// 仅在 POB-local `Extraction` asmdef 中订阅搜打撤战报事件，并把战报映射为分析终局事实。
    /// </summary>
    internal static class POBExtractionAnalyticsBridge
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        private static void Initialize()
        {
            // 防止域重载 / 多场景下多重订阅同一静态事件。
            ExtractionEvents.OnRaidEnded -= HandleRaidEnded;
            ExtractionEvents.OnRaidEnded += HandleRaidEnded;
        }

        private static void HandleRaidEnded(ExtractionRaidSettlementReport report)
        {
            // An unrecognised reason is still passed to End, as an "unknown" fact, after a warning
            // is logged.
            POBRunTerminationFact termination = ResolveTermination(report, out bool known);
            if (!known)
                Debug.LogWarning($"[AnalyticsV2] Unknown Extraction settlement report reason: '{report?.Reason ?? string.Empty}'.");
            POBRunAnalyticsTracker.End(termination);
        }

        /// <summary>把战报映射为 win/loss/abandon。Success+Extract→win，PlayerDeath/timeout→loss，Abandon→abandon。</summary>
        internal static POBRunTerminationFact ResolveTermination(ExtractionRaidSettlementReport report, out bool known)
        {
            // Reasons are compared case-insensitively, and the success flag must match each rule.
            // A successful report with reason PlayerDeath therefore falls through to unknown. Any
            // failed reason starting with "timeout", such as "TimeoutZone", is a loss. A null
            // report gives an empty reason and ends up unknown.
            known = true;
            string reason = report?.Reason ?? string.Empty;
            if (report != null && report.Success && string.Equals(reason, "Extract", StringComparison.OrdinalIgnoreCase))
                return POBRunTerminationFact.Win("extract_success");
            if (report != null && !report.Success && string.Equals(reason, "PlayerDeath", StringComparison.OrdinalIgnoreCase))
                return POBRunTerminationFact.Loss("death");
            if (report != null && !report.Success && reason.StartsWith("timeout", StringComparison.OrdinalIgnoreCase))
                return POBRunTerminationFact.Loss("timeout");
            if (report != null && !report.Success && string.Equals(reason, "Abandon", StringComparison.OrdinalIgnoreCase))
                return POBRunTerminationFact.Abandon("extraction_abandon");
            known = false;
            return new POBRunTerminationFact("unknown", "unknown");
        }
    }

}
