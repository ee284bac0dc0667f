using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// The merchant's current rotation: its id, the offers in stock, how many paid refreshes were
    /// bought in it, and the raids that already rotated it.
    /// </summary>
    [Serializable]
    public sealed class ExtractionMerchantState
    {
        public string RotationId;
        public int PaidRefreshCount;
        public List<ExtractionMerchantOfferState> Offers = new List<ExtractionMerchantOfferState>();
        public List<string> SettledRaidIds = new List<string>();
    }
}
