/*
 * Binds one merchant slot id to a pool id; the constructor sets both.
 */
using System;

namespace DALROVO.Extraction
{
    [Serializable]
    public sealed class ExtractionMerchantSlotDefinition
    {
        public string SlotId;
        public string PoolId;

        public ExtractionMerchantSlotDefinition(string slotId, string poolId)
        {
            SlotId = slotId;
            PoolId = poolId;
        }
    }
}
