/*
 * Merges repeated effect requests for the same clip into one batch per clip. A batch has a fixed
 * window that starts at its first request. Register opens a batch or adds to the open one and
 * returns the pitch and volume for the immediate first voice. CollectDue removes batches whose
 * window has ended, and BuildPlayback turns each into extra pulse, cluster and weight settings
 * scaled by how many requests arrived. Between BeginDiagnostics and EndDiagnostics, per-clip
 * counters record requests, flushes and the voices the caller attaches.
 */
using System.Collections.Generic;
using UnityEngine;

internal sealed class SfxRequestAggregator
{
    /// <summary>
    /// At most one open batch per clip; a batch is removed when it is flushed or cleared.
    /// </summary>
    private readonly Dictionary<AudioClip, Batch> batches = new Dictionary<AudioClip, Batch>();
    /// <summary>
    /// Kept across batches and across Clear, and reset only by BeginDiagnostics.
    /// </summary>
    private readonly Dictionary<AudioClip, DiagnosticEntry> diagnosticEntries = new Dictionary<AudioClip, DiagnosticEntry>();
    /// <summary>
    /// Keys are gathered first and removed afterwards, because TryFlush removes entries and batches
    /// cannot be changed while it is being enumerated.
    /// </summary>
    private readonly List<AudioClip> dueClips = new List<AudioClip>();
    private bool diagnosticsEnabled;

    /// <summary>
    /// Pitch and every tuning value are taken from the request that opens a batch; for later
    /// requests in that window only the volume and any missing cluster or weight clip count.
    /// </summary>
    public SfxAggregationRegistration Register(
        AudioClip clip,
        float now,
        float requestedPitch,
        float requestedVolume,
        float window,
        float baseVolumeMultiplier,
        float maxVolumeMultiplier,
        float minPitchMultiplier,
        float curvePower,
        int maxHitCount,
        AudioClip clusterClip,
        AudioClip weightClip)
    {
        // Clamps inputs so later maths stays in range: a negative volume becomes 0, and a window
        // of 0 makes the batch due on the very next CollectDue.
        float clampedPitch = Mathf.Clamp(requestedPitch, 0.01f, 3f);
        float clampedVolume = Mathf.Max(0f, requestedVolume);
        float clampedWindow = Mathf.Max(0f, window);
        float clampedBaseVolume = Mathf.Clamp01(baseVolumeMultiplier);
        // The maximum is kept at or above the base, so the volume multiplier only rises as
        // requests accumulate.
        float clampedMaxVolume = Mathf.Clamp(maxVolumeMultiplier, clampedBaseVolume, 1f);
        // A floor of 2 keeps Log(MaxHitCount) above zero, so the division in BuildPlayback never
        // divides by zero.
        int clampedMaxHitCount = Mathf.Max(2, maxHitCount);

        bool startsNewBatch = !batches.TryGetValue(clip, out Batch batch);
        if (startsNewBatch)
        {
            batch = new Batch(
                now,
                now + clampedWindow,
                clampedPitch,
                clampedVolume,
                clampedBaseVolume,
                clampedMaxVolume,
                Mathf.Clamp(minPitchMultiplier, 0.01f, 1f),
                Mathf.Max(0.1f, curvePower),
                clampedMaxHitCount,
                clusterClip,
                weightClip);
            batches[clip] = batch;
        }
        else
        {
            // FlushAt is not moved, so a steady stream of requests is still cut into windows of
            // fixed length.
            batch.RequestCount++;
            batch.MaxRequestedVolume = Mathf.Max(batch.MaxRequestedVolume, clampedVolume);
            if (!batch.ClusterClip && clusterClip)
            {
                batch.ClusterClip = clusterClip;
            }

            if (!batch.WeightClip && weightClip)
            {
                batch.WeightClip = weightClip;
            }
        }

        RecordRequest(clip, batch);
        // Volume is the requested volume times the base multiplier, capped at 1; e.g. 1.2 × 0.6
        // gives 0.72.
        return new SfxAggregationRegistration(
            startsNewBatch,
            clampedPitch,
            Mathf.Min(1f, clampedVolume * clampedBaseVolume));
    }

    public void CollectDue(float now, List<SfxAggregationPlayback> output)
    {
        dueClips.Clear();
        foreach (KeyValuePair<AudioClip, Batch> entry in batches)
        {
            // A batch is due once its window has ended, and also when now is before its start, so
            // a batch cannot stay open if the clock value goes backwards.
            if (now < entry.Value.StartedAt || now >= entry.Value.FlushAt)
            {
                dueClips.Add(entry.Key);
            }
        }

        foreach (AudioClip clip in dueClips)
        {
            if (TryFlush(clip, out SfxAggregationPlayback playback))
            {
                output.Add(playback);
            }
        }
    }

    /// <summary>
    /// Removes the batch before building, so a flushed clip's next request always opens a new
    /// batch; a null clip or a clip with no open batch returns false with a default playback.
    /// </summary>
    public bool TryFlush(AudioClip clip, out SfxAggregationPlayback playback)
    {
        if (!clip || !batches.TryGetValue(clip, out Batch batch))
        {
            playback = default;
            return false;
        }

        batches.Remove(clip);
        playback = BuildPlayback(clip, batch);
        RecordPlayback(playback);
        return true;
    }

    public void AttachMainVoice(AudioClip clip, AudioSource voice)
    {
        if (!diagnosticsEnabled || !diagnosticEntries.TryGetValue(clip, out DiagnosticEntry entry))
        {
            return;
        }

        entry.Voice = voice;
        // The count rises even for a null voice; only the volume and pitch extremes need a live
        // source.
        entry.StartedVoiceCount++;
        if (!voice)
        {
            return;
        }

        entry.MaxOutputVolume = Mathf.Max(entry.MaxOutputVolume, voice.volume);
        entry.MinOutputPitch = Mathf.Min(entry.MinOutputPitch, voice.pitch);
    }

    public void AttachPulseVoice(AudioClip clip, AudioSource voice)
    {
        if (!diagnosticsEnabled || !diagnosticEntries.TryGetValue(clip, out DiagnosticEntry entry))
        {
            return;
        }

        entry.PulseVoice = voice;
        entry.StartedPulseVoiceCount++;
        if (!voice)
        {
            return;
        }

        entry.MaxOutputVolume = Mathf.Max(entry.MaxOutputVolume, voice.volume);
        entry.MinOutputPitch = Mathf.Min(entry.MinOutputPitch, voice.pitch);
    }

    /// <summary>
    /// Only voices are stored; the cluster and weight counts are taken at flush time in
    /// RecordPlayback.
    /// </summary>
    public void AttachEnhancementVoices(AudioClip clip, AudioSource clusterVoice, AudioSource weightVoice)
    {
        if (!diagnosticsEnabled || !diagnosticEntries.TryGetValue(clip, out DiagnosticEntry entry))
        {
            return;
        }

        entry.ClusterVoice = clusterVoice;
        entry.WeightVoice = weightVoice;
    }

    /// <summary>
    /// Drops open batches without building playbacks, so their extra voices never play; diagnostic
    /// entries stay.
    /// </summary>
    public void Clear()
    {
        batches.Clear();
        dueClips.Clear();
    }

    /// <summary>
    /// Each session starts from empty counters.
    /// </summary>
    public void BeginDiagnostics()
    {
        diagnosticEntries.Clear();
        diagnosticsEnabled = true;
    }

    /// <summary>
    /// Sorted by request count, highest first, with ties broken by ordinal clip name so the order
    /// is stable. It can still be called after EndDiagnostics, and then returns the frozen entries
    /// marked as disabled.
    /// </summary>
    public SfxAggregationDiagnosticsSnapshot GetDiagnosticsSnapshot()
    {
        var clips = new List<SfxAggregationClipDiagnostics>(diagnosticEntries.Count);
        foreach (DiagnosticEntry entry in diagnosticEntries.Values)
        {
            clips.Add(new SfxAggregationClipDiagnostics(
                entry.Clip,
                entry.ClipName,
                entry.ClipInstanceId,
                entry.RequestCount,
                entry.StartedVoiceCount,
                entry.StartedPulseVoiceCount,
                entry.StartedClusterVoiceCount,
                entry.StartedWeightVoiceCount,
                entry.ReusedRequestCount,
                entry.MaxBatchRequestCount,
                entry.MaxOutputVolume,
                entry.MinOutputPitch,
                entry.Voice,
                entry.PulseVoice,
                entry.ClusterVoice,
                entry.WeightVoice));
        }

        clips.Sort((left, right) =>
        {
            int countComparison = right.RequestCount.CompareTo(left.RequestCount);
            return countComparison == 0
                ? string.Compare(left.ClipName, right.ClipName, System.StringComparison.Ordinal)
                : countComparison;
        });

        return new SfxAggregationDiagnosticsSnapshot(diagnosticsEnabled, clips.ToArray());
    }

    public void EndDiagnostics()
    {
        diagnosticsEnabled = false;
    }

    /// <summary>
    /// Worked example with MaxHitCount 8, RequestCount 4, CurvePower 1, base 0.6, max 1,
    /// MinPitchMultiplier 0.8, BasePitch 1 and peak volume 1: intensity is ln4/ln8 ≈ 0.667, so the
    /// volume multiplier is 0.6 + 0.4 × 0.667 ≈ 0.867, output volume ≈ 0.867 and output pitch ≈
    /// 0.867.
    /// </summary>
    private static SfxAggregationPlayback BuildPlayback(AudioClip clip, Batch batch)
    {
        // The log ratio makes early repeats count most. A single request gives ln1 = 0 and
        // therefore intensity 0; counts at or above MaxHitCount reach 1.
        float rawIntensity = Mathf.Clamp01(Mathf.Log(batch.RequestCount) / Mathf.Log(batch.MaxHitCount));
        float intensity = Mathf.Pow(rawIntensity, batch.CurvePower);
        float volumeMultiplier = Mathf.Lerp(batch.BaseVolumeMultiplier, batch.MaxVolumeMultiplier, intensity);
        float outputVolume = Mathf.Min(1f, batch.MaxRequestedVolume * volumeMultiplier);
        float outputPitch = Mathf.Clamp(batch.BasePitch * Mathf.Lerp(1f, batch.MinPitchMultiplier, intensity), 0.01f, 3f);
        // Uses 70% of the window, kept within 20–50 ms; e.g. a 0.04 s window gives 0.028 s and a
        // 0.1 s window gives 0.05 s.
        float pulseSpacing = Mathf.Clamp((batch.FlushAt - batch.StartedAt) * 0.7f, 0.02f, 0.05f);
        // For MaxHitCount 8 the thresholds are 2 and 4. For MaxHitCount 2 they are 2 and 3, so the
        // second pulse is kept strictly above the first.
        int firstPulseHitThreshold = Mathf.Max(2, Mathf.CeilToInt(batch.MaxHitCount * 0.25f));
        int secondPulseHitThreshold = Mathf.Max(
            firstPulseHitThreshold + 1,
            Mathf.CeilToInt(batch.MaxHitCount * 0.5f));

        int extraPulseCount = 0;
        if (batch.RequestCount >= secondPulseHitThreshold)
        {
            extraPulseCount = 2;
        }
        else if (batch.RequestCount >= firstPulseHitThreshold)
        {
            extraPulseCount = 1;
        }

        // Progress runs from 0 at the threshold to 1 at MaxHitCount; in the example,
        // InverseLerp(2, 8, 4) ≈ 0.333.
        float firstEnhancementProgress = Mathf.InverseLerp(
            firstPulseHitThreshold,
            batch.MaxHitCount,
            Mathf.Min(batch.RequestCount, batch.MaxHitCount));
        float secondPulseVolume = extraPulseCount >= 1
            ? Mathf.Min(1f, outputVolume * Mathf.Lerp(0.5f, 0.65f, firstEnhancementProgress))
            : 0f;
        // Pulse pitches scale BasePitch rather than the intensity-lowered output pitch. In the
        // example the second pulse gets volume ≈ 0.867 × 0.55 ≈ 0.477 and pitch ≈ 1.017, and the
        // third, at progress 0, gets ≈ 0.312 and 0.93.
        float secondPulsePitch = Mathf.Clamp(
            batch.BasePitch * Mathf.Lerp(1.04f, 0.97f, firstEnhancementProgress),
            0.01f,
            3f);

        float secondEnhancementProgress = Mathf.InverseLerp(
            secondPulseHitThreshold,
            batch.MaxHitCount,
            Mathf.Min(batch.RequestCount, batch.MaxHitCount));
        float thirdPulseVolume = extraPulseCount >= 2
            ? Mathf.Min(1f, outputVolume * Mathf.Lerp(0.36f, 0.5f, secondEnhancementProgress))
            : 0f;
        float thirdPulsePitch = Mathf.Clamp(
            batch.BasePitch * Mathf.Lerp(0.93f, 0.86f, secondEnhancementProgress),
            0.01f,
            3f);

        // The cluster layer shares the first pulse threshold, so it joins whenever a second pulse
        // plays and a cluster clip is set; otherwise the volume stays 0 and the pitch stays
        // BasePitch.
        AudioClip clusterClip = null;
        float clusterVolume = 0f;
        float clusterPitch = batch.BasePitch;
        int clusterHitThreshold = firstPulseHitThreshold;
        if (batch.ClusterClip && batch.RequestCount >= clusterHitThreshold)
        {
            float clusterProgress = Mathf.InverseLerp(
                clusterHitThreshold,
                batch.MaxHitCount,
                Mathf.Min(batch.RequestCount, batch.MaxHitCount));
            clusterClip = batch.ClusterClip;
            clusterVolume = Mathf.Min(1f, outputVolume * Mathf.Lerp(0.3f, 0.55f, clusterProgress));
            clusterPitch = Mathf.Clamp(
                batch.BasePitch * Mathf.Lerp(1.06f, 0.98f, clusterProgress),
                0.01f,
                3f);
        }

        AudioClip weightClip = null;
        float weightVolume = 0f;
        float weightPitch = batch.BasePitch;
        // The weight layer needs at least half of MaxHitCount, e.g. 4 of 8. Its pitch slides from
        // 0.92 toward MinPitchMultiplier as the count approaches the maximum.
        int weightHitThreshold = Mathf.Max(clusterHitThreshold, Mathf.CeilToInt(batch.MaxHitCount * 0.5f));
        if (batch.WeightClip && batch.RequestCount >= weightHitThreshold)
        {
            float weightProgress = Mathf.InverseLerp(
                weightHitThreshold,
                batch.MaxHitCount,
                Mathf.Min(batch.RequestCount, batch.MaxHitCount));
            weightClip = batch.WeightClip;
            weightVolume = Mathf.Min(1f, outputVolume * Mathf.Lerp(0.25f, 0.45f, weightProgress));
            weightPitch = Mathf.Clamp(
                batch.BasePitch * Mathf.Lerp(0.92f, batch.MinPitchMultiplier, weightProgress),
                0.01f,
                3f);
        }

        return new SfxAggregationPlayback(
            clip,
            batch.RequestCount,
            outputVolume,
            outputPitch,
            extraPulseCount,
            secondPulseVolume,
            secondPulsePitch,
            thirdPulseVolume,
            thirdPulsePitch,
            pulseSpacing,
            clusterClip,
            clusterVolume,
            clusterPitch,
            weightClip,
            weightVolume,
            weightPitch);
    }

    /// <summary>
    /// Runs after the batch count has been updated, so a count above 1 means this request was
    /// merged into an existing batch.
    /// </summary>
    private void RecordRequest(AudioClip clip, Batch batch)
    {
        if (!diagnosticsEnabled)
        {
            return;
        }

        if (!diagnosticEntries.TryGetValue(clip, out DiagnosticEntry entry))
        {
            entry = new DiagnosticEntry(clip);
            diagnosticEntries.Add(clip, entry);
        }

        entry.RequestCount++;
        if (batch.RequestCount > 1)
        {
            entry.ReusedRequestCount++;
        }

        entry.MaxBatchRequestCount = System.Math.Max(entry.MaxBatchRequestCount, batch.RequestCount);
    }

    /// <summary>
    /// Counts cluster and weight layers when they are built, whether or not a voice later starts.
    /// An absent layer has volume 0 and BasePitch, so it never lowers the volume maximum.
    /// </summary>
    private void RecordPlayback(SfxAggregationPlayback playback)
    {
        if (!diagnosticsEnabled || !diagnosticEntries.TryGetValue(playback.Clip, out DiagnosticEntry entry))
        {
            return;
        }

        if (playback.ClusterClip)
        {
            entry.StartedClusterVoiceCount++;
        }

        if (playback.WeightClip)
        {
            entry.StartedWeightVoiceCount++;
        }

        entry.MaxOutputVolume = Mathf.Max(entry.MaxOutputVolume, Mathf.Max(playback.ClusterVolume, playback.WeightVolume));
        entry.MinOutputPitch = Mathf.Min(entry.MinOutputPitch, Mathf.Min(playback.ClusterPitch, playback.WeightPitch));
    }

    /// <summary>
    /// A mutable record of one open window; RequestCount starts at 1 for the opening request.
    /// </summary>
    private sealed class Batch
    {
        public Batch(
            float startedAt,
            float flushAt,
            float basePitch,
            float maxRequestedVolume,
            float baseVolumeMultiplier,
            float maxVolumeMultiplier,
            float minPitchMultiplier,
            float curvePower,
            int maxHitCount,
            AudioClip clusterClip,
            AudioClip weightClip)
        {
            StartedAt = startedAt;
            FlushAt = flushAt;
            BasePitch = basePitch;
            MaxRequestedVolume = maxRequestedVolume;
            BaseVolumeMultiplier = baseVolumeMultiplier;
            MaxVolumeMultiplier = maxVolumeMultiplier;
            MinPitchMultiplier = minPitchMultiplier;
            CurvePower = curvePower;
            MaxHitCount = maxHitCount;
            ClusterClip = clusterClip;
            WeightClip = weightClip;
            RequestCount = 1;
        }

        public float StartedAt { get; }
        public float FlushAt { get; }
        public float BasePitch { get; }
        public int RequestCount { get; set; }
        public float MaxRequestedVolume { get; set; }
        public float BaseVolumeMultiplier { get; }
        public float MaxVolumeMultiplier { get; }
        public float MinPitchMultiplier { get; }
        public float CurvePower { get; }
        public int MaxHitCount { get; }
        public AudioClip ClusterClip { get; set; }
        public AudioClip WeightClip { get; set; }
    }

    /// <summary>
    /// Name and instance id are captured when the entry is created, from a clip that Register's
    /// caller has already checked is not null.
    /// </summary>
    private sealed class DiagnosticEntry
    {
        public DiagnosticEntry(AudioClip clip)
        {
            Clip = clip;
            ClipName = clip.name;
            ClipInstanceId = clip.GetInstanceID();
        }

        public AudioClip Clip { get; }
        public string ClipName { get; }
        public int ClipInstanceId { get; }
        public int RequestCount { get; set; }
        public int StartedVoiceCount { get; set; }
        public int StartedPulseVoiceCount { get; set; }
        public int StartedClusterVoiceCount { get; set; }
        public int StartedWeightVoiceCount { get; set; }
        public int ReusedRequestCount { get; set; }
        public int MaxBatchRequestCount { get; set; }
        public float MaxOutputVolume { get; set; }
        /// <summary>
        /// Starts at positive infinity so the first Min takes the real pitch; it stays infinite
        /// when no pitch is ever recorded.
        /// </summary>
        public float MinOutputPitch { get; set; } = float.PositiveInfinity;
        public AudioSource Voice { get; set; }
        public AudioSource PulseVoice { get; set; }
        public AudioSource ClusterVoice { get; set; }
        public AudioSource WeightVoice { get; set; }
    }
}
