namespace DALROVO.Extraction
{
    /// <summary>
    /// The outcome of a commit, with the profile as it now stands (the committed one, or a fresh
    /// load after a failure).
    /// </summary>
    public sealed class ExtractionProfileCommitResult
    {
        private ExtractionProfileCommitResult(bool success, ExtractionProfileCommitFailure failure, string message, ExtractionProfileLoadResult snapshot)
        {
            Success = success;
            Failure = failure;
            Message = message;
            Snapshot = snapshot;
        }

        public bool Success { get; }
        public ExtractionProfileCommitFailure Failure { get; }
        public string Message { get; }
        public ExtractionProfileLoadResult Snapshot { get; }

        public static ExtractionProfileCommitResult Succeeded(ExtractionProfileLoadResult snapshot)
        {
            return new ExtractionProfileCommitResult(true, ExtractionProfileCommitFailure.None, null, snapshot);
        }

        public static ExtractionProfileCommitResult Failed(ExtractionProfileCommitFailure failure, string message, ExtractionProfileLoadResult snapshot)
        {
            return new ExtractionProfileCommitResult(false, failure, message, snapshot);
        }
    }
}
