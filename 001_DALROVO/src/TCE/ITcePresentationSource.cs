namespace TelnoLio.TCE.Presentation
{
    /// <summary>Captures the current look of something as a snapshot a presentation can replay.</summary>
    public interface ITcePresentationSource
    {
        bool TryCaptureSnapshot(TceVisualSnapshotRequest request, out TceVisualSnapshot snapshot);
    }
}
