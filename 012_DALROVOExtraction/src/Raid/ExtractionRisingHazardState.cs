namespace DALROVO.Extraction
{
    /// <summary>
    /// The rising hazard of a raid map at a moment of the raid: it starts at StartY and rises by
    /// RiseRate per second, dealing DamagePerSecond below its surface.
    /// </summary>
    public readonly struct ExtractionRisingHazardState
    {
        public ExtractionRisingHazardState(int elapsedSeconds, int durationSeconds, float startY, float riseRate, float damagePerSecond)
        {
            ElapsedSeconds = elapsedSeconds;
            DurationSeconds = durationSeconds;
            StartY = startY;
            RiseRate = riseRate;
            DamagePerSecond = damagePerSecond;
        }

        public int ElapsedSeconds { get; }
        public int DurationSeconds { get; }
        public float StartY { get; }
        public float RiseRate { get; }
        public float DamagePerSecond { get; }
    }
}
