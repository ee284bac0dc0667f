/*
 * Holds one clip's counters from a diagnostics session as an immutable record. The constructor
 * copies each argument unchanged into a get-only property, with no checks, so a null clip, a
 * negative count or a NaN volume passes through as given. SfxAggregationDiagnosticsSnapshot takes
 * an array of these records.
 */
using UnityEngine;

/// <summary>What the aggregator counted for one clip during a diagnostics session.</summary>
internal sealed class SfxAggregationClipDiagnostics
{
    /// <summary>
    /// Each argument maps onto the property of the same name. Most of them are ints or floats, so
    /// swapping two of the same type at a call site still compiles.
    /// </summary>
    public SfxAggregationClipDiagnostics(
        AudioClip clip,
        string clipName,
        int clipInstanceId,
        int requestCount,
        int startedVoiceCount,
        int startedPulseVoiceCount,
        int startedClusterVoiceCount,
        int startedWeightVoiceCount,
        int reusedRequestCount,
        int maxBatchRequestCount,
        float maxOutputVolume,
        float minOutputPitch,
        AudioSource voice,
        AudioSource pulseVoice,
        AudioSource clusterVoice,
        AudioSource weightVoice)
    {
        Clip = clip;
        ClipName = clipName;
        ClipInstanceId = clipInstanceId;
        RequestCount = requestCount;
        StartedVoiceCount = startedVoiceCount;
        StartedPulseVoiceCount = startedPulseVoiceCount;
        StartedClusterVoiceCount = startedClusterVoiceCount;
        StartedWeightVoiceCount = startedWeightVoiceCount;
        ReusedRequestCount = reusedRequestCount;
        MaxBatchRequestCount = maxBatchRequestCount;
        MaxOutputVolume = maxOutputVolume;
        MinOutputPitch = minOutputPitch;
        Voice = voice;
        PulseVoice = pulseVoice;
        ClusterVoice = clusterVoice;
        WeightVoice = weightVoice;
    }

    /// <summary>
    /// Every property is read-only after construction, so a record shows only the moment it was
    /// built; a later reading needs a new instance.
    /// </summary>
    public AudioClip Clip { get; }
    public string ClipName { get; }
    public int ClipInstanceId { get; }
    public int RequestCount { get; }
    public int StartedVoiceCount { get; }
    public int StartedPulseVoiceCount { get; }
    public int StartedClusterVoiceCount { get; }
    public int StartedWeightVoiceCount { get; }
    public int ReusedRequestCount { get; }
    public int MaxBatchRequestCount { get; }
    public float MaxOutputVolume { get; }
    public float MinOutputPitch { get; }
    public AudioSource Voice { get; }
    public AudioSource PulseVoice { get; }
    public AudioSource ClusterVoice { get; }
    public AudioSource WeightVoice { get; }
}
