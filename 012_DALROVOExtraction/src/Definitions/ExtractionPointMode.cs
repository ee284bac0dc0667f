namespace DALROVO.Extraction
{
    /// <summary>
    /// How an extraction point opens and completes; config files store it as the int value.
    /// </summary>
    public enum ExtractionPointMode
    {
        Normal,
        Auto,
        Click,
        Instant,
        Delay,
        Timed,
        TimedWindow,
        RandomTimed,
        Random,
        RandomCountdown,
        VisibleCountdown,
        ConditionalCountdown,
        AllClearTimed,
        BossDefeat,
        ClosedDoor,
        DependencyResponse,
        GateCount,
        RequiredItem,
        Unlock,

        // The default mode under the name the start check gives it.
        Immediate = Normal,
    }
}
