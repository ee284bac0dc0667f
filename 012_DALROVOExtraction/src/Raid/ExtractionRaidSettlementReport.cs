using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// How a raid ended: extracted (with the items brought home) or failed (with the items lost),
    /// and the reason.
    /// </summary>
    public sealed class ExtractionRaidSettlementReport
    {
        public ExtractionRaidSettlementReport(bool success, string reason, IEnumerable<string> itemInstanceIds)
        {
            Success = success;
            Reason = reason ?? string.Empty;
            ItemInstanceIds = itemInstanceIds == null ? new List<string>() : new List<string>(itemInstanceIds);
        }

        public bool Success { get; }
        public string Reason { get; }
        public IReadOnlyList<string> ItemInstanceIds { get; }
    }
}
