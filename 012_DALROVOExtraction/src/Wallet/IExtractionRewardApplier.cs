using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Hands rewards earned in Extraction mode to the main game, all or nothing.
    /// </summary>
    public interface IExtractionRewardApplier
    {
        bool TryApplyRewards(List<ExtractionRewardGrant> rewards, out ExtractionRewardApplyReport report);
    }
}
