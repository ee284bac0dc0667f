using System;

namespace DALROVO.Extraction
{
    /// <summary>
    /// A quantity of a mainline reward (named by its resource id) to grant.
    /// </summary>
    [Serializable]
    public sealed class ExtractionRewardGrant
    {
        public string RewardId;
        public int Quantity;

        public ExtractionRewardGrant(string rewardId, int quantity)
        {
            RewardId = rewardId;
            Quantity = quantity;
        }

        public bool IsValid => !string.IsNullOrWhiteSpace(RewardId) && Quantity > 0;
    }
}
