using TelnoLio.Pathfinding2D;

namespace DALROVO.PlatformNavigation
{
    /// <summary>
    /// The three components of one navigation host: the graph, its jump link calculator and the
    /// pathfinder that searches it.
    /// </summary>
    public readonly struct PlatformNavigationComponents
    {
        public PlatformGraphGenerator GraphGenerator { get; }
        public JumpLinkCalculator JumpLinkCalculator { get; }
        public Platform2DPathfinder Pathfinder { get; }

        public PlatformNavigationComponents(
            PlatformGraphGenerator graphGenerator,
            JumpLinkCalculator jumpLinkCalculator,
            Platform2DPathfinder pathfinder)
        {
            GraphGenerator = graphGenerator;
            JumpLinkCalculator = jumpLinkCalculator;
            Pathfinder = pathfinder;
        }
    }
}
