/*
 * Carries the result of writing the serialized profile: a new revision on success, or a failure
 * kind and a message. The only way to build one is through the two factories, which keep the
 * fields consistent.
 */
namespace DALROVO.Extraction
{
    /// <summary>
    /// The outcome of writing the profile text: the new revision, or the step that failed.
    /// </summary>
    public sealed class ExtractionProfileBlobCommitResult
    {
        private ExtractionProfileBlobCommitResult(bool success, string revision, ExtractionProfileCommitFailure failure, string message)
        {
            Success = success;
            Revision = revision;
            Failure = failure;
            Message = message;
        }

        public bool Success { get; }
        public string Revision { get; }
        public ExtractionProfileCommitFailure Failure { get; }
        public string Message { get; }

        public static ExtractionProfileBlobCommitResult Succeeded(string revision)
        {
            // A success always has the failure kind None and no message.
            return new ExtractionProfileBlobCommitResult(true, revision, ExtractionProfileCommitFailure.None, null);
        }

        public static ExtractionProfileBlobCommitResult Failed(ExtractionProfileCommitFailure failure, string message)
        {
            // A failure carries no revision.
            return new ExtractionProfileBlobCommitResult(false, null, failure, message);
        }
    }
}
