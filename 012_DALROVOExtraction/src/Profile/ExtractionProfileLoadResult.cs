namespace DALROVO.Extraction
{
    /// <summary>
    /// A loaded profile and its revision, or why loading failed (with an empty or unusable profile
    /// to show). Drafts can only be made from a successful load; each draft works on its own copy,
    /// so the loaded profile stays as it was read.
    /// </summary>
    public sealed class ExtractionProfileLoadResult
    {
        private ExtractionProfileLoadResult(bool success, ExtractionProfileSaveData profile, string revision, ExtractionProfileLoadFailure failure, string message, bool savesReadOnly)
        {
            Success = success;
            Profile = profile;
            Revision = revision;
            Failure = failure;
            Message = message;
            SavesReadOnly = savesReadOnly;
        }

        public bool Success { get; }
        public ExtractionProfileSaveData Profile { get; }
        public string Revision { get; }
        public ExtractionProfileLoadFailure Failure { get; }
        public string Message { get; }
        public bool SavesReadOnly { get; }

        /// <summary>
        /// A profile that loaded and may be written back as it is.
        /// </summary>
        public bool CanCommit => Success && !SavesReadOnly;

        public static ExtractionProfileLoadResult Loaded(ExtractionProfileSaveData profile, string revision, bool savesReadOnly)
        {
            return new ExtractionProfileLoadResult(true, profile, revision, ExtractionProfileLoadFailure.None, null, savesReadOnly);
        }

        public static ExtractionProfileLoadResult Failed(ExtractionProfileSaveData profile, string revision, ExtractionProfileLoadFailure failure, string message, bool savesReadOnly)
        {
            return new ExtractionProfileLoadResult(false, profile, revision, failure, message, savesReadOnly);
        }

        public bool TryCreateDraft(out ExtractionProfileDraft draft)
        {
            draft = null;
            ExtractionProfileSaveData copy = Success && Profile != null ? ExtractionProfileSerialization.Clone(Profile) : null;
            return copy != null && TryCreateDraft(copy, out draft);
        }

        /// <summary>
        /// Drafts the given profile against this load's revision.
        /// </summary>
        public bool TryCreateDraft(ExtractionProfileSaveData profile, out ExtractionProfileDraft draft)
        {
            draft = Success && profile != null ? new ExtractionProfileDraft(profile, Revision) : null;
            return draft != null;
        }
    }
}
