namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// What a backend did with a request: answered at once, rejected it (with a failed result),
    /// or accepted it and will call back later.
    /// </summary>
    public readonly struct PlatformSearchSubmission
    {
        public PlatformSearchSubmissionKind Kind { get; }
        public PlatformSearchResult ImmediateResult { get; }

        private PlatformSearchSubmission(PlatformSearchSubmissionKind kind, PlatformSearchResult result)
        {
            Kind = kind;
            ImmediateResult = result;
        }

        public static PlatformSearchSubmission Immediate(PlatformSearchResult result) =>
            new PlatformSearchSubmission(PlatformSearchSubmissionKind.Immediate, result);

        public static PlatformSearchSubmission Rejected(PlatformSearchResult result) =>
            new PlatformSearchSubmission(PlatformSearchSubmissionKind.Rejected, result);
    }
}
