/// <summary>
/// What the aggregator answered to one request: whether it opened a batch (and so plays now),
/// and the pitch and volume to play it at.
/// </summary>
internal readonly struct SfxAggregationRegistration
{
    public SfxAggregationRegistration(bool startsNewBatch, float pitch, float volume)
    {
        StartsNewBatch = startsNewBatch;
        Pitch = pitch;
        Volume = volume;
    }

    public bool StartsNewBatch { get; }
    public float Pitch { get; }
    public float Volume { get; }
}
