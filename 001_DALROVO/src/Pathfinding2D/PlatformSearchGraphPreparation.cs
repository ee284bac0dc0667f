/*
 * Pairs a snapshot with a search failure reason; the private constructor leaves the two factories
 * as the only way to build one.
 */
namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// Outcome of preparing a backend for a graph snapshot.
    /// </summary>
    public sealed class PlatformSearchGraphPreparation
    {
        public PlatformSearchGraphSnapshot Graph { get; }
        public PlatformSearchFailureReason FailureReason { get; }

        private PlatformSearchGraphPreparation(PlatformSearchGraphSnapshot graph, PlatformSearchFailureReason reason)
        {
            Graph = graph;
            FailureReason = reason;
        }

        public static PlatformSearchGraphPreparation Ready(PlatformSearchGraphSnapshot graph) =>
            new PlatformSearchGraphPreparation(graph, PlatformSearchFailureReason.None);

        /// <summary>
        /// Failed still keeps the snapshot, so the failure stays tied to the graph it concerns.
        /// </summary>
        public static PlatformSearchGraphPreparation Failed(PlatformSearchGraphSnapshot graph, PlatformSearchFailureReason reason) =>
            new PlatformSearchGraphPreparation(graph, reason);
    }
}
