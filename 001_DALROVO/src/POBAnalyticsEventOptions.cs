namespace DALROVO
{
    /// <summary>
    /// How one analytics event is sent: its stable id (so a resend is recognised as the same
    /// event), when it happened, and whether it must be kept on disk until it is delivered.
    /// </summary>
    public readonly struct POBAnalyticsEventOptions
    {
        public POBAnalyticsEventOptions(string eventId, long occurredAtUnixMs, bool durable)
        {
            EventId = eventId ?? string.Empty;
            OccurredAtUnixMs = occurredAtUnixMs;
            Durable = durable;
        }

        public string EventId { get; }
        public long OccurredAtUnixMs { get; }
        public bool Durable { get; }
    }
}
