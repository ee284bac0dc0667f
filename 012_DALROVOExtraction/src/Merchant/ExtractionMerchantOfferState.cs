using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// An offer the merchant shows in the current rotation, in which slot, and how many are left.
    /// </summary>
    [Serializable]
    public sealed class ExtractionMerchantOfferState
    {
        public string SlotId;
        public string OfferId;
        public int RemainingStock;
    }
}
