namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// Accepted submissions carry a handle and answer through the callback; the others carry
    /// their result at once.
    /// </summary>
    public readonly struct PlatformPathQuerySubmission
    {
        public PlatformSearchSubmissionKind Kind { get; }
        public PlatformPathSearchHandle Handle { get; }
        public PlatformPathQueryResult ImmediateResult { get; }

        public PlatformPathQuerySubmission(PlatformSearchSubmissionKind kind, PlatformPathSearchHandle handle,
            PlatformPathQueryResult immediateResult)
        {
            Kind = kind;
            Handle = handle;
            ImmediateResult = immediateResult;
        }
    }
}
