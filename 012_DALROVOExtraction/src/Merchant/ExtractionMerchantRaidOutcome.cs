namespace DALROVO.Extraction
{
    /// <summary>
    /// A settled raid as the merchant sees it: how it ended, how long it was played, and whether
    /// the player dealt with the merchant in it.
    /// </summary>
    public sealed class ExtractionMerchantRaidOutcome
    {
        public ExtractionMerchantRaidOutcome(string raidId, ExtractionMerchantRaidOutcomeType outcomeType, int raidElapsedSeconds, bool hasMerchantParticipationReceipt)
        {
            RaidId = raidId;
            OutcomeType = outcomeType;
            RaidElapsedSeconds = raidElapsedSeconds;
            HasMerchantParticipationReceipt = hasMerchantParticipationReceipt;
        }

        public string RaidId { get; }
        public ExtractionMerchantRaidOutcomeType OutcomeType { get; }
        public int RaidElapsedSeconds { get; }
        public bool HasMerchantParticipationReceipt { get; }
    }
}
