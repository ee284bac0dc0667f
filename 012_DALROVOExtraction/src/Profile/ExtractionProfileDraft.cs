namespace DALROVO.Extraction
{
    /// <summary>
    /// A profile being changed, and the revision it was loaded from.
    /// </summary>
    public sealed class ExtractionProfileDraft
    {
        internal ExtractionProfileDraft(ExtractionProfileSaveData profile, string baseRevision)
        {
            Profile = profile;
            BaseRevision = baseRevision;
        }

        public ExtractionProfileSaveData Profile { get; }
        public string BaseRevision { get; }
    }
}
