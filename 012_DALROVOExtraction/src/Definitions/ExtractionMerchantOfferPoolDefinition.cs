/*
 * Names a pool of merchant offers. OfferIds lists the offer ids in it and starts empty, and the
 * constructor sets only PoolId.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    [Serializable]
    public sealed class ExtractionMerchantOfferPoolDefinition
    {
        public string PoolId;
        public List<string> OfferIds = new List<string>();

        public ExtractionMerchantOfferPoolDefinition(string poolId)
        {
            PoolId = poolId;
        }
    }
}
