/*
 * Carries the burst a flushed batch plays as an immutable value. The constructor stores each
 * argument unchanged in a get-only property, with no clamping or null checks. Because it is a
 * readonly struct, it is copied on assignment, and its default value has null clips and zero for
 * every count, volume and pitch.
 */
using UnityEngine;

/// <summary>
/// The burst a flushed batch plays: the extra pulses of the main clip and the optional cluster
/// and weight layers, each with its volume and pitch.
/// </summary>
internal readonly struct SfxAggregationPlayback
{
    /// <summary>
    /// Sixteen positional arguments, many of them floats in volume and pitch pairs, match the
    /// properties in order; swapping two floats at a call site compiles without error.
    /// </summary>
    public SfxAggregationPlayback(
        AudioClip clip,
        int requestCount,
        float outputVolume,
        float outputPitch,
        int extraPulseCount,
        float secondPulseVolume,
        float secondPulsePitch,
        float thirdPulseVolume,
        float thirdPulsePitch,
        float pulseSpacing,
        AudioClip clusterClip,
        float clusterVolume,
        float clusterPitch,
        AudioClip weightClip,
        float weightVolume,
        float weightPitch)
    {
        Clip = clip;
        RequestCount = requestCount;
        OutputVolume = outputVolume;
        OutputPitch = outputPitch;
        ExtraPulseCount = extraPulseCount;
        SecondPulseVolume = secondPulseVolume;
        SecondPulsePitch = secondPulsePitch;
        ThirdPulseVolume = thirdPulseVolume;
        ThirdPulsePitch = thirdPulsePitch;
        PulseSpacing = pulseSpacing;
        ClusterClip = clusterClip;
        ClusterVolume = clusterVolume;
        ClusterPitch = clusterPitch;
        WeightClip = weightClip;
        WeightVolume = weightVolume;
        WeightPitch = weightPitch;
    }

    public AudioClip Clip { get; }
    public int RequestCount { get; }
    public float OutputVolume { get; }
    public float OutputPitch { get; }
    /// <summary>
    /// Volume and pitch are stored only for the second and third pulses.
    /// </summary>
    public int ExtraPulseCount { get; }
    public float SecondPulseVolume { get; }
    public float SecondPulsePitch { get; }
    public float ThirdPulseVolume { get; }
    public float ThirdPulsePitch { get; }
    public float PulseSpacing { get; }
    public AudioClip ClusterClip { get; }
    public float ClusterVolume { get; }
    public float ClusterPitch { get; }
    public AudioClip WeightClip { get; }
    public float WeightVolume { get; }
    public float WeightPitch { get; }
}
