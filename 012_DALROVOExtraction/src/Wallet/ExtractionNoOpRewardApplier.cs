using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// The applier used when none is given: it can only "apply" an empty reward list, so rewards
    /// are never reported as granted when nothing received them.
    /// </summary>
    public sealed class ExtractionNoOpRewardApplier : IExtractionRewardApplier
    {
        public bool TryApplyRewards(List<ExtractionRewardGrant> rewards, out ExtractionRewardApplyReport report)
        {
            report = new ExtractionRewardApplyReport(0);
            return rewards == null || rewards.Count == 0;
        }
    }
}
