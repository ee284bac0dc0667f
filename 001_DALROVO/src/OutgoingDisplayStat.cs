/*
 * Two plain data holders: per-display outgoing damage totals, and a trigger entry that counts
 * merged occurrences with a first timestamp and the realtime of the last merge.
 */
using System.Collections.Generic;

namespace DALROVO
{
    internal sealed class OutgoingDisplayStat
    {
        public string DisplayId { get; set; }
        public string DisplayName { get; set; }
        public float TotalDamage { get; set; }
        public float MaxSingleDamage { get; set; }
        public List<string> DebugSourceIds { get; } = new();
    }

    internal sealed class TriggerDisplayEntry
    {
        public System.DateTime FirstTimestamp { get; set; }
        public string DisplayName { get; set; }
        public int Count { get; set; }
        public float LastMergedRealtime { get; set; }
    }
}
