/*
 * Wraps the outcome of reading the stored profile text. The private constructor is reached only
 * through three factories, so Success, Found, Json, Revision and Failure always come in one of
 * three fixed combinations. Callers should check Success first, then Found, before they read Json
 * or Revision.
 */
namespace DALROVO.Extraction
{
    /// <summary>
    /// The stored profile text as read: missing, loaded with its revision, or failed.
    /// </summary>
    public sealed class ExtractionProfileBlobLoadResult
    {
        private ExtractionProfileBlobLoadResult(bool success, bool found, string json, string revision, ExtractionProfileLoadFailure failure, string message)
        {
            Success = success;
            Found = found;
            Json = json;
            Revision = revision;
            Failure = failure;
            Message = message;
        }

        public bool Success { get; }
        public bool Found { get; }
        public string Json { get; }
        public string Revision { get; }
        public ExtractionProfileLoadFailure Failure { get; }
        public string Message { get; }

        public static ExtractionProfileBlobLoadResult Missing()
        {
            // An empty store counts as a successful read. Its revision is the same "missing"
            // constant that ExtractionProfileRevision.FromJson returns for null text.
            return new ExtractionProfileBlobLoadResult(true, false, null, ExtractionProfileRevision.Missing, ExtractionProfileLoadFailure.None, null);
        }

        public static ExtractionProfileBlobLoadResult Loaded(string json)
        {
            // The revision is the lowercase hex SHA-256 of the text, 64 characters long, so the
            // same text always gives the same revision.
            return new ExtractionProfileBlobLoadResult(true, true, json, ExtractionProfileRevision.FromJson(json), ExtractionProfileLoadFailure.None, null);
        }

        public static ExtractionProfileBlobLoadResult Failed(ExtractionProfileLoadFailure failure, string message)
        {
            // Revision is left null, not "missing", so a failed read never looks like an empty
            // store.
            return new ExtractionProfileBlobLoadResult(false, false, null, null, failure, message);
        }
    }
}
