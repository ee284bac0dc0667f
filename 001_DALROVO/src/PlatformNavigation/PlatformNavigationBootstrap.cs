using TelnoLio.Pathfinding2D;
using UnityEngine;

namespace DALROVO.PlatformNavigation
{
    /// <summary>
    /// Puts the navigation components on a host, reusing any that are already there (the game's
    /// derived generator and calculator count), and binds the pathfinder to the graph.
    /// </summary>
    public static class PlatformNavigationBootstrap
    {
        public static PlatformNavigationComponents EnsureOn(GameObject host)
        {
            PlatformGraphGenerator graph = host.GetComponent<PlatformGraphGenerator>();
            if (!graph)
                graph = host.AddComponent<PlatformGraphGenerator>();
            JumpLinkCalculator calculator = host.GetComponent<JumpLinkCalculator>();
            if (!calculator)
                calculator = host.AddComponent<JumpLinkCalculator>();
            Platform2DPathfinder pathfinder = host.GetComponent<Platform2DPathfinder>();
            if (!pathfinder)
                pathfinder = host.AddComponent<Platform2DPathfinder>();
            if (pathfinder.GraphGenerator != graph)
                pathfinder.SetGraphGenerator(graph);
            return new PlatformNavigationComponents(graph, calculator, pathfinder);
        }
    }
}
