using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// When the merchant's offers rotate for free and what a paid refresh costs.
    /// </summary>
    [Serializable]
    public sealed class ExtractionMerchantRotationSettings
    {
        public int MinimumValidRaidGameplaySeconds;
        public int BasePaidRefreshCost = 1;
        public int PaidRefreshCostIncrement;
    }
}
