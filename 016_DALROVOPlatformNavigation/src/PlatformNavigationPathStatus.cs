namespace DALROVO.PlatformNavigation
{
    /// <summary>
    /// Outcome of a navigation query in the game's terms. Success, Complete, CompleteExact and
    /// PartialPrefix can be followed; the others cannot.
    /// </summary>
    public enum PlatformNavigationPathStatus
    {
        Invalid,
        Success,
        Complete,
        CompleteExact,
        PartialPrefix,
        Blocked,
        NoPath,
        GraphGenerationRequired,
        MissingGraph,
        MissingPathfinder,
    }
}
