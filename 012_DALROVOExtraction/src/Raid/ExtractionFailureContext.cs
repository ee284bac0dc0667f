namespace DALROVO.Extraction
{
    /// <summary>
    /// How a raid failed: when, why, in which room, how many enemies were still near, and the
    /// seed that places the corpse.
    /// </summary>
    public sealed class ExtractionFailureContext
    {
        public ExtractionFailureContext(long failedAtUnixSeconds, string deathReason, string failureRoomName, int nearbyEnemyCount, int corpseSeed)
        {
            FailedAtUnixSeconds = failedAtUnixSeconds;
            DeathReason = deathReason;
            FailureRoomName = failureRoomName;
            NearbyEnemyCount = nearbyEnemyCount;
            CorpseSeed = corpseSeed;
        }

        public long FailedAtUnixSeconds { get; }
        public string DeathReason { get; }
        public string FailureRoomName { get; }
        public int NearbyEnemyCount { get; }
        public int CorpseSeed { get; }
    }
}
