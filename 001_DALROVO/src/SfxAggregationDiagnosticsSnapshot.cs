using System.Collections.Generic;

/// <summary>The aggregator's diagnostics at one moment, clips with the most requests first.</summary>
internal sealed class SfxAggregationDiagnosticsSnapshot
{
    public SfxAggregationDiagnosticsSnapshot(bool isRunning, SfxAggregationClipDiagnostics[] clips)
    {
        IsRunning = isRunning;
        Clips = clips ?? new SfxAggregationClipDiagnostics[0];
    }

    public bool IsRunning { get; }
    public IReadOnlyList<SfxAggregationClipDiagnostics> Clips { get; }
}
