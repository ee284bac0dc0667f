/*
 * Wraps the pathfinding library's managed search backend so that path searches first check a
 * static reverse-tree cache and fall back to the managed search when the cache has no answer.
 * Configure installs the wrapper only while a pathfinder still uses the plain managed backend.
 * Once the wrapper is installed, later calls take the other branch and only re-prepare the current
 * graph snapshot if the backend reports it is not ready. PrepareGraph invalidates cached trees for
 * older revisions of a graph before delegating. Submit stamps every result it builds with the
 * wrapper's own backend id and revision.
 */
namespace DALROVO.PlatformNavigation
{
    public static class PlatformNavigationBackendRegistry
    {
        /// <summary>
        /// Both totals come from the static reverse-tree cache, not from any single backend
        /// instance.
        /// </summary>
        public static long ReverseTreeHitCount => PlatformNavigationReverseTreeCache.HitCount;
        public static long ReverseTreeBuildCount => PlatformNavigationReverseTreeCache.BuildCount;

        /// <summary>
        /// A null pathfinder is ignored. The wrapper below only holds a managed backend and does
        /// not derive from it, so the type test sends an already wrapped pathfinder into the first
        /// branch instead of wrapping it twice.
        /// </summary>
        internal static void Configure(TelnoLio.Pathfinding2D.Platform2DPathfinder pathfinder)
        {
            if (pathfinder == null)
            {
                return;
            }

            if (pathfinder.SearchBackend is not TelnoLio.Pathfinding2D.ManagedPlatformPathSearchBackend)
            {
                var currentGraph = pathfinder.GraphGenerator != null
                    ? pathfinder.GraphGenerator.SearchSnapshot
                    : null;

                // Readiness is checked against the identity and revision of the generator's
                // current snapshot. With no generator or no snapshot, nothing is prepared.
                if (currentGraph != null &&
                    !pathfinder.SearchBackend.IsGraphReady(currentGraph.GraphIdentity, currentGraph.GraphRevision))
                {
                    pathfinder.PrepareSearchBackend();
                }

                return;
            }

            // This call does not prepare the graph itself. A later Configure call sees the
            // wrapper, takes the branch above, and prepares the graph if the wrapper reports it is
            // not ready.
            pathfinder.SetSearchBackend(new ManagedReverseSearchBackend());
        }

        internal static void ResetForTests()
        {
            PlatformNavigationReverseTreeCache.ResetForTests();
        }

        /// <summary>
        /// Answers searches from the reverse-tree cache when it can. It delegates graph
        /// preparation, readiness checks and uncached searches to its own private managed backend
        /// instance.
        /// </summary>
        private sealed class ManagedReverseSearchBackend : TelnoLio.Pathfinding2D.IPlatformPathSearchBackend
        {
            private readonly TelnoLio.Pathfinding2D.ManagedPlatformPathSearchBackend managed =
                new TelnoLio.Pathfinding2D.ManagedPlatformPathSearchBackend();

            /// <summary>
            /// The id and revision are handed to the cache lookup and written into every result
            /// this wrapper rebuilds.
            /// </summary>
            public string BackendId => "dalrovo.managed-reverse";
            public int BackendRevision => 100;

            public TelnoLio.Pathfinding2D.PlatformPathSearchBackendCapabilities Capabilities =>
                managed.Capabilities;

            public TelnoLio.Pathfinding2D.PlatformSearchGraphPreparation PrepareGraph(
                TelnoLio.Pathfinding2D.PlatformSearchGraphSnapshot graph,
                System.Action<TelnoLio.Pathfinding2D.PlatformSearchGraphPreparation> completed = null)
            {
                // A null graph yields a failed preparation with no graph and InvalidRequest,
                // without touching the cache or the managed backend.
                if (graph == null)
                {
                    return TelnoLio.Pathfinding2D.PlatformSearchGraphPreparation.Failed(
                        null,
                        TelnoLio.Pathfinding2D.PlatformSearchFailureReason.InvalidRequest);
                }

                // Cache entries for earlier revisions of the same graph identity are invalidated
                // before the managed backend prepares this revision.
                PlatformNavigationReverseTreeCache.InvalidateOlderRevisions(
                    graph.GraphIdentity,
                    graph.GraphRevision);

                return managed.PrepareGraph(graph, completed);
            }

            public bool IsGraphReady(long graphIdentity, long graphRevision)
            {
                return managed.IsGraphReady(graphIdentity, graphRevision);
            }

            public TelnoLio.Pathfinding2D.PlatformSearchSubmission Submit(
                TelnoLio.Pathfinding2D.PlatformSearchRequest request,
                System.Action<TelnoLio.Pathfinding2D.PlatformSearchResult> completed = null)
            {
                // On a cache hit the cached result is returned as an immediate submission and the
                // managed backend is never called.
                if (PlatformNavigationReverseTreeCache.TrySearch(
                        request,
                        BackendId,
                        BackendRevision,
                        out var cachedResult))
                {
                    return TelnoLio.Pathfinding2D.PlatformSearchSubmission.Immediate(cachedResult);
                }

                // The managed search runs without the caller's callback, and its immediate result
                // is read straight away. That result is rebuilt so the backend id and revision
                // become the wrapper's, while the request revision, graph, failure reason, targets
                // and search statistics are kept.
                var submission = managed.Submit(request);
                var source = submission.ImmediateResult;
                // The targets are copied through GetTarget into a fresh array sized by
                // TargetCount.
                var targetResults = new TelnoLio.Pathfinding2D.PlatformSearchTargetResult[source.TargetCount];
                for (var index = 0; index < targetResults.Length; index++)
                {
                    targetResults[index] = source.GetTarget(index);
                }

                var result = new TelnoLio.Pathfinding2D.PlatformSearchResult(
                    source.RequestRevision,
                    source.GraphIdentity,
                    source.GraphRevision,
                    BackendId,
                    BackendRevision,
                    source.FailureReason,
                    targetResults,
                    source.ExpandedNodes,
                    source.OpenSetPeak);

                // A submission kind equal to the enum's default (zero) value is reported as
                // Rejected. Any other kind is reported as Immediate, carrying the rebuilt result.
                return submission.Kind != default(TelnoLio.Pathfinding2D.PlatformSearchSubmissionKind)
                    ? TelnoLio.Pathfinding2D.PlatformSearchSubmission.Immediate(result)
                    : TelnoLio.Pathfinding2D.PlatformSearchSubmission.Rejected(result);
            }
        }
    }
}
