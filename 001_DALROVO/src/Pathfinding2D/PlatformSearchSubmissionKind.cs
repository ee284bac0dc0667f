namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// Rejected is the default value: a submission nobody filled in counts as rejected.
    /// </summary>
    public enum PlatformSearchSubmissionKind
    {
        Rejected,
        Immediate,
        Accepted,
    }
}
