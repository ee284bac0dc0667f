/*
 * Turns a start and a target position into a Platform2DPath and holds that path while an agent
 * follows it. SubmitPathQuery resolves both points to graph nodes. When both lie on one surface it
 * walks straight there; otherwise it sends a single-target search to the backend and converts the
 * returned link ids into commands. TryCommitPathQueryResult installs an outcome only while its
 * request revision and graph revision both still match. The follower then loops through
 * GetCurrentCommand, IsCurrentCommandComplete and AdvanceToNextCommand. TryEvaluateRoute uses the
 * same resolution and search only to price a route, and never changes the held path.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Text;
using UnityEngine;

namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// Plans routes over the committed snapshot of a PlatformGraphGenerator and keeps the route
    /// being followed. A query resolves the start to a node of the surface under the feet and the
    /// target to a node of the surface under it, searches through the search backend, and turns
    /// the link sequence into move commands: walks on a surface, and a jump, wall jump, fall or
    /// drop for each link that leaves it. Results are committed only while their request and
    /// graph revision are current.
    /// </summary>
    public class Platform2DPathfinder : MonoBehaviour
    {
        /// <summary>
        /// Supplies the search snapshot and the surface segments. Awake falls back to a generator
        /// on the same GameObject when none is assigned.
        /// </summary>
        [SerializeField] private PlatformGraphGenerator graphGenerator;
        [SerializeField] private PlatformPathfinderConfig config = new PlatformPathfinderConfig();

        /// <summary>
        /// SetSearchBackend puts this stock backend back when it is given null, so the field is
        /// never null.
        /// </summary>
        private IPlatformPathSearchBackend searchBackend = new ManagedPlatformPathSearchBackend();
        private Platform2DPath currentPath;
        /// <summary>
        /// The last asynchronous search that was accepted. Cancelling it makes its callback return
        /// without reporting.
        /// </summary>
        private PlatformPathSearchHandle pendingHandle;
        /// <summary>
        /// Raised by each SubmitPathQuery. A result is committed only when it carries the latest
        /// value, so an older query that finishes late cannot overwrite a newer route.
        /// </summary>
        private long requestRevision;

        public PlatformGraphGenerator GraphGenerator => graphGenerator;
        public PlatformPathfinderConfig Config => config;
        public IPlatformPathSearchBackend SearchBackend => searchBackend;
        public Platform2DPath CurrentPath => currentPath;

        /// <summary>
        /// A route is held and was planned on the graph revision that is committed now.
        /// </summary>
        public bool HasValidPath => currentPath != null && currentPath.Status != PathStatus.NotFound &&
                                    graphGenerator != null && graphGenerator.SearchSnapshot != null &&
                                    currentPath.GraphRevision == graphGenerator.SearchSnapshot.GraphRevision;

        private void Awake()
        {
            if (graphGenerator == null)
                graphGenerator = GetComponent<PlatformGraphGenerator>();
        }

        /// <summary>
        /// The held route is dropped because its graph revision belongs to the old generator. The
        /// backend is then readied for the new snapshot.
        /// </summary>
        public void SetGraphGenerator(PlatformGraphGenerator generator)
        {
            graphGenerator = generator;
            ClearPath();
            PrepareSearchBackend();
        }

        public void SetSearchBackend(IPlatformPathSearchBackend backend)
        {
            // Any pending handle is cancelled, so a late callback from the replaced backend is
            // ignored.
            searchBackend = backend ?? new ManagedPlatformPathSearchBackend();
            CancelPendingPathQuery();
            PrepareSearchBackend();
        }

        /// <summary>
        /// Does nothing without a snapshot. It prepares only when the backend does not already
        /// report this identity and revision as ready, so the call made before every search in
        /// CreateSearch is usually cheap.
        /// </summary>
        public void PrepareSearchBackend()
        {
            PlatformSearchGraphSnapshot snapshot = graphGenerator != null ? graphGenerator.SearchSnapshot : null;
            if (snapshot != null && !searchBackend.IsGraphReady(snapshot.GraphIdentity, snapshot.GraphRevision))
                searchBackend.PrepareGraph(snapshot);
        }

        public MoveCommand? GetCurrentCommand() => currentPath?.GetCurrentCommand();

        public void AdvanceToNextCommand()
        {
            // The index stops at the command count, so IsComplete stays true and GetCurrentCommand
            // returns null after the last command.
            if (currentPath != null && currentPath.CurrentIndex < currentPath.Commands.Count)
                currentPath.CurrentIndex++;
        }

        public void ClearPath()
        {
            currentPath = null;
            CancelPendingPathQuery();
        }

        public void CancelPendingPathQuery()
        {
            pendingHandle?.Cancel();
            pendingHandle = null;
        }

        /// <summary>
        /// A walk is done when the feet are grounded within the arrive distance of its target; a
        /// jump, fall or drop when the feet are grounded on the landing height near the landing.
        /// </summary>
        public bool IsCurrentCommandComplete(Vector3 position, bool isGrounded)
        {
            MoveCommand? current = GetCurrentCommand();
            // An airborne agent never completes a command; a jump, fall or drop finishes only
            // after landing.
            if (!current.HasValue || !isGrounded)
                return false;
            MoveCommand command = current.Value;
            float arrive = command.ArriveTolerance > 0f ? command.ArriveTolerance : config.ArriveDistance;
            float dx = Mathf.Abs(command.Target.x - position.x);
            // The vertical check applies to every command kind, so a jump is not complete while
            // the feet are grounded at another height.
            if (Mathf.Abs(command.Target.y - position.y) > config.WalkCommandVerticalTolerance)
                return false;
            // Traversals get a horizontal window of max(1, 4 × arrive). An arrive distance of 0.2
            // gives 1, and 0.5 gives 2.
            return command.IsTraversal ? dx <= Mathf.Max(1f, arrive * 4f) : dx <= arrive;
        }

        public PlatformPathQuerySubmission SubmitPathQuery(PlatformPathRequest request, Action<PlatformPathQueryResult> completed)
        {
            // A new query cancels the pending one and raises the revision, so any earlier result
            // can no longer be committed.
            CancelPendingPathQuery();
            long revision = ++requestRevision;
            PlatformSearchGraphSnapshot snapshot = graphGenerator != null ? graphGenerator.SearchSnapshot : null;
            // The result is tagged with the graph revision as it is now, so a rebuild during an
            // asynchronous search makes the commit refuse it.
            long graphRevision = snapshot?.GraphRevision ?? 0L;
            if (!TryResolveEndpoints(snapshot, request.Start, request.Target, request.TargetSnapRadius, false,
                    out Endpoints endpoints, out PlatformPathFailureReason failure))
            {
                return Immediate(revision, graphRevision, PlatformPathResult.Failed(failure, request.Start, request.Target, request.Target, null));
            }
            // When both ends are on one surface, no search is made. The route is a single walk
            // from Start to the clamped target, or no command at all if the target is already
            // within the walk threshold.
            if (request.AllowDirectPath && endpoints.StartSurface != null && endpoints.StartSurface == endpoints.TargetSurface)
            {
                var commands = new List<MoveCommand>();
                Vector2 cursor = request.Start;
                AddWalk(commands, ref cursor, endpoints.ResolvedTarget);
                return Immediate(revision, graphRevision, BuildResult(request, endpoints, commands, PlatformPathCompletionKind.ReachedGoal, graphRevision));
            }

            PlatformSearchRequest search = CreateSearch(snapshot, revision, endpoints, request.CostContext, request.AllowPartialPath);
            PlatformPathSearchHandle handle = null;
            // With an immediate backend, this callback runs inside Submit while handle is still
            // null, so it returns early. The result then reaches the caller only once, through the
            // submission. With an asynchronous backend, handle is set before the callback fires.
            PlatformSearchSubmission submission = searchBackend.Submit(search, result =>
            {
                if (handle == null || handle.IsCancelled)
                    return;
                // Clears the pending slot only if it still belongs to this query and has not been
                // taken by a newer one.
                if (pendingHandle == handle)
                    pendingHandle = null;
                completed?.Invoke(new PlatformPathQueryResult(revision, graphRevision, ToPathResult(request, endpoints, snapshot, result)));
            });
            // Only an accepted submission gets a handle. A rejected or immediate one is converted
            // to a path result here and returned at once.
            if (submission.Kind == PlatformSearchSubmissionKind.Accepted)
            {
                handle = new PlatformPathSearchHandle(revision);
                pendingHandle = handle;
                return new PlatformPathQuerySubmission(PlatformSearchSubmissionKind.Accepted, handle, null);
            }
            return Immediate(revision, graphRevision, ToPathResult(request, endpoints, snapshot, submission.ImmediateResult));
        }

        /// <summary>
        /// Commits the route of a finished query (or, for a failed one, drops the old route);
        /// refused when a newer request was made or the graph was rebuilt since.
        /// </summary>
        public bool TryCommitPathQueryResult(PlatformPathQueryResult query)
        {
            PlatformSearchGraphSnapshot snapshot = graphGenerator != null ? graphGenerator.SearchSnapshot : null;
            if (query == null || query.RequestRevision != requestRevision || snapshot == null || query.GraphRevision != snapshot.GraphRevision)
                return false;
            pendingHandle = null;
            // A failed result clears the held route rather than keeping the old one. Partial
            // routes are built through Succeeded, so they are committed too.
            currentPath = query.PathResult.Success ? query.PathResult.Path : null;
            return true;
        }

        /// <summary>
        /// Plans and commits at once; true when a route is now being followed. A backend that
        /// answers later leaves the result as it was and keeps the current route.
        /// </summary>
        public bool TryRequestPath(PlatformPathRequest request, ref PlatformPathResult result)
        {
            PlatformPathQuerySubmission submission = SubmitPathQuery(request, null);
            // No callback is passed, so an accepted search leaves result untouched. The return
            // value then only tells whether the earlier route is still valid.
            if (submission.Kind == PlatformSearchSubmissionKind.Accepted)
                return HasValidPath;
            result = submission.ImmediateResult.PathResult;
            // The result is handed back even if the commit is refused, for instance because the
            // snapshot changed. The return value requires both success and a committed route.
            TryCommitPathQueryResult(submission.ImmediateResult);
            return result.Success && HasValidPath;
        }

        /// <summary>
        /// Prices a route without following it. Only complete routes count.
        /// </summary>
        public bool TryEvaluateRoute(PlatformRouteQuery query, ref PlatformRouteQueryResult result)
        {
            PlatformSearchGraphSnapshot snapshot = graphGenerator != null ? graphGenerator.SearchSnapshot : null;
            Vector2 target = query.Target;
            // The target can first be projected down onto the ground, using the generator's
            // platform layers.
            if (query.ProjectTargetToGround && graphGenerator != null)
                target = PlatformTargetProjection.ProjectTargetToGround(target, graphGenerator.Config.AllPlatformLayers);
            // A reverse pass swaps the two ends. Because the start is then the query target, it
            // may float, and its surface is looked for within MaxStartNodeDistance.
            Vector2 from = query.IsReversePass ? target : query.Start;
            Vector2 to = query.IsReversePass ? query.Start : target;
            if (!TryResolveEndpoints(snapshot, from, to, config.MaxStartNodeDistance, query.IsReversePass,
                    out Endpoints endpoints, out PlatformPathFailureReason failure))
            {
                result = PlatformRouteQueryResult.Failed(failure, query.Target, failure.ToString());
                return false;
            }
            if (endpoints.StartSurface != null && endpoints.StartSurface == endpoints.TargetSurface)
            {
                // The cost is the horizontal distance from the search start to the resolved
                // target. For example, from x = 2 to x = 7 the total and the walk are both 5.
                float walk = Mathf.Abs(endpoints.ResolvedTarget.x - from.x);
                result = new PlatformRouteQueryResult(true, PlatformPathCompletionKind.ReachedGoal, PlatformPathFailureReason.None,
                    new PlatformRouteCost(walk, walk, 0f, 0, 0, 0, 0), query.Target, endpoints.ResolvedTarget, "SameSurface");
                return true;
            }
            // This uses revision 0, the default cost context and no partial paths. Only an
            // immediate answer is used: a backend that accepts the search asynchronously leaves
            // this null, which is reported as BudgetExceeded with the text "Pending".
            PlatformSearchResult search = searchBackend.Submit(CreateSearch(snapshot, 0L, endpoints,
                PlatformPathSearchCostContext.Default, false)).ImmediateResult;
            if (search == null || !search.Success || search.TargetCount == 0 || !search.GetTarget(0).IsReachable)
            {
                PlatformPathFailureReason reason = search == null ? PlatformPathFailureReason.BudgetExceeded : PlatformPathFailureReason.NoPath;
                result = PlatformRouteQueryResult.Failed(reason, query.Target, search?.FailureReason.ToString() ?? "Pending");
                return false;
            }
            PlatformSearchTargetResult route = search.GetTarget(0);
            result = new PlatformRouteQueryResult(true, PlatformPathCompletionKind.ReachedGoal, PlatformPathFailureReason.None,
                MeasureRoute(snapshot, route, from, endpoints), query.Target, endpoints.ResolvedTarget, "Search");
            return true;
        }

        public PlatformPathfinderSnapshot GetSnapshot()
        {
            string commands = currentPath == null ? "none" : $"[{currentPath.CurrentIndex}/{currentPath.Commands.Count}] {currentPath}";
            var segments = new StringBuilder();
            List<PlatformSurfaceSegment> list = graphGenerator != null ? graphGenerator.SurfaceSegments : null;
            int count = list?.Count ?? 0;
            // At most 32 segments are listed. With 40 segments, the text ends with "; +8".
            for (int i = 0; i < count && i < 32; i++)
                segments.Append(i == 0 ? string.Empty : "; ").Append(list[i]);
            if (count > 32)
                segments.Append($"; +{count - 32}");
            return new PlatformPathfinderSnapshot(commands, count == 0 ? "none" : segments.ToString());
        }

        private struct Endpoints
        {
            public int StartNode;
            public int TargetNode;
            public PlatformSurfaceSegment StartSurface;
            public PlatformSurfaceSegment TargetSurface;
            public Vector2 ResolvedTarget;
        }

        /// <summary>
        /// Failures are checked in order: no generator, an empty or missing graph, then no start
        /// node, then no target node.
        /// </summary>
        private bool TryResolveEndpoints(PlatformSearchGraphSnapshot snapshot, Vector2 start, Vector2 target, float snapRadius,
            bool startMayFloat, out Endpoints endpoints, out PlatformPathFailureReason failure)
        {
            endpoints = default;
            if (graphGenerator == null)
            {
                failure = PlatformPathFailureReason.PathfinderUnavailable;
                return false;
            }
            if (snapshot == null || snapshot.NodeCount == 0)
            {
                failure = PlatformPathFailureReason.GraphNotReady;
                return false;
            }
            float tolerance = config.WalkCommandVerticalTolerance;
            // A forward pass searches for the start surface within MaxStartNodeDistance. Only a
            // floating start uses the caller's snap radius.
            endpoints.StartSurface = snapshot.FindSurfaceBelow(start, tolerance, startMayFloat ? snapRadius : config.MaxStartNodeDistance);
            // On a found surface, the nearest node is searched only within that surface's group
            // and with no distance limit, so a far node on the same surface wins over a nearer
            // node elsewhere.
            endpoints.StartNode = endpoints.StartSurface != null
                ? snapshot.FindNearestNodeIndex(start, float.MaxValue, endpoints.StartSurface.GroupId)
                : snapshot.FindNearestNodeIndex(start, config.MaxStartNodeDistance);
            if (endpoints.StartNode < 0)
            {
                failure = PlatformPathFailureReason.StartNodeNotFound;
                return false;
            }
            endpoints.TargetSurface = snapshot.FindSurfaceBelow(target, tolerance, snapRadius);
            if (endpoints.TargetSurface != null)
            {
                endpoints.TargetNode = snapshot.FindNearestNodeIndex(target, float.MaxValue, endpoints.TargetSurface.GroupId);
                // The target is clamped into the surface span at the surface height. A target at x
                // = 12 over a surface from 0 to 10 at y = 2 resolves to (10, 2).
                endpoints.ResolvedTarget = new Vector2(Mathf.Clamp(target.x, endpoints.TargetSurface.MinX, endpoints.TargetSurface.MaxX),
                    endpoints.TargetSurface.Y);
            }
            else
            {
                // Without a surface below the target, the nearest node within the snap radius is
                // used, and its position becomes the resolved target.
                endpoints.TargetNode = snapshot.FindNearestNodeIndex(target, snapRadius);
                if (endpoints.TargetNode >= 0)
                    endpoints.ResolvedTarget = snapshot.GetNode(endpoints.TargetNode).Position;
            }
            if (endpoints.TargetNode < 0)
            {
                failure = PlatformPathFailureReason.TargetNodeNotFound;
                return false;
            }
            failure = PlatformPathFailureReason.None;
            return true;
        }

        private PlatformSearchRequest CreateSearch(PlatformSearchGraphSnapshot snapshot, long revision, Endpoints endpoints,
            PlatformPathSearchCostContext costContext, bool allowPartial)
        {
            PrepareSearchBackend();
            // The budget is converted to Stopwatch ticks. With 2 ms and a frequency of 10,000,000,
            // the deadline is now plus 20,000 ticks. A budget of 0 means no deadline.
            long deadline = config.SearchBudgetMilliseconds > 0f
                ? Stopwatch.GetTimestamp() + (long)(config.SearchBudgetMilliseconds * Stopwatch.Frequency / 1000f)
                : 0L;
            // Node indices are turned into node ids, because the request addresses nodes by id.
            // The search always has exactly one target.
            return new PlatformSearchRequest(snapshot, revision, snapshot.GetNode(endpoints.StartNode).NodeId,
                new[] { snapshot.GetNode(endpoints.TargetNode).NodeId }, costContext, allowPartial, deadline);
        }

        private static PlatformPathQuerySubmission Immediate(long revision, long graphRevision, PlatformPathResult result) =>
            new PlatformPathQuerySubmission(PlatformSearchSubmissionKind.Immediate, null,
                new PlatformPathQueryResult(revision, graphRevision, result));

        private PlatformPathResult ToPathResult(PlatformPathRequest request, Endpoints endpoints, PlatformSearchGraphSnapshot snapshot,
            PlatformSearchResult search)
        {
            // A missing result or InvalidRequest maps to InvalidRequest, and DeadlineExceeded maps
            // to BudgetExceeded. Anything else without a route is NoPath.
            if (search == null || search.TargetCount == 0 || !search.GetTarget(0).HasRoute)
            {
                PlatformPathFailureReason reason = search == null || search.FailureReason == PlatformSearchFailureReason.InvalidRequest
                    ? PlatformPathFailureReason.InvalidRequest
                    : search.FailureReason == PlatformSearchFailureReason.DeadlineExceeded
                        ? PlatformPathFailureReason.BudgetExceeded
                        : PlatformPathFailureReason.NoPath;
                return PlatformPathResult.Failed(reason, request.Start, request.Target, endpoints.ResolvedTarget, null);
            }
            PlatformSearchTargetResult route = search.GetTarget(0);
            bool partial = !route.IsReachable;
            // A partial route ends at the position of the node it actually reached; a complete one
            // ends at the clamped target.
            Vector2 end = partial ? snapshot.GetNode(route.ResolvedTargetNodeId).Position : endpoints.ResolvedTarget;
            var commands = new List<MoveCommand>();
            Vector2 cursor = request.Start;
            // Walk links add no commands of their own. Their movement is covered by the walk added
            // before the next traversal or at the end, so consecutive walk links merge into one
            // walk command.
            foreach (int linkId in route.LinkIds)
            {
                PlatformLinkData link = snapshot.GetLinkData(linkId);
                if (link.LinkType == PlatformLinkType.Walk)
                    continue;
                Vector2 from = snapshot.GetNode(link.FromNodeId).Position;
                Vector2 to = snapshot.GetNode(link.ToNodeId).Position;
                // The agent walks to the take-off node, then leaves the surface. The cursor moves
                // to the landing point, so the next walk starts there.
                AddWalk(commands, ref cursor, from);
                commands.Add(ToTraversal(link, from, to));
                cursor = to;
            }
            AddWalk(commands, ref cursor, end);
            return BuildResult(request, endpoints, commands,
                partial ? PlatformPathCompletionKind.BestReachablePrefix : PlatformPathCompletionKind.ReachedGoal,
                search.GraphRevision, end);
        }

        private PlatformPathResult BuildResult(PlatformPathRequest request, Endpoints endpoints, List<MoveCommand> commands,
            PlatformPathCompletionKind kind, long graphRevision, Vector2? end = null)
        {
            Vector2 endPosition = end ?? endpoints.ResolvedTarget;
            var path = new Platform2DPath(commands, kind, request.Start, new Vector3(endPosition.x, endPosition.y, request.Target.z),
                graphRevision);
            return PlatformPathResult.Succeeded(path, request.Target);
        }

        private void AddWalk(List<MoveCommand> commands, ref Vector2 cursor, Vector2 target)
        {
            float dx = target.x - cursor.x;
            // A walk is added only if x differs by more than min(0.05, ArriveDistance) or y by
            // more than the vertical tolerance. From x = 3.0 to 3.03 at the same height, no walk
            // is added, but the cursor still moves. A purely vertical walk faces 0.
            if (Mathf.Abs(dx) > Mathf.Min(0.05f, config.ArriveDistance) || Mathf.Abs(target.y - cursor.y) > config.WalkCommandVerticalTolerance)
                commands.Add(MoveCommand.Walk(new Vector3(target.x, target.y, 0f), 0f, dx > 0f ? 1 : dx < 0f ? -1 : 0));
            cursor = target;
        }

        private static MoveCommand ToTraversal(PlatformLinkData link, Vector2 from, Vector2 to)
        {
            // This is the fallback facing when the link stores none: the sign of the horizontal
            // step to the landing point.
            int towards = to.x > from.x ? 1 : to.x < from.x ? -1 : 0;
            Vector3 target = new Vector3(to.x, to.y, 0f);
            switch (link.LinkType)
            {
                case PlatformLinkType.Jump:
                    return new MoveCommand(MoveCommandType.Jump, target, link.FacingDirection != 0 ? link.FacingDirection : towards,
                        link.VelocityX, link.VelocityY);
                case PlatformLinkType.WallJump:
                    return new MoveCommand(MoveCommandType.WallJump, target, link.FacingDirection != 0 ? link.FacingDirection : towards,
                        link.VelocityX, link.VelocityY, link.HasWallContactAnchor, link.WallContactX);
                case PlatformLinkType.DropThrough:
                    // A drop-through carries no launch velocity. Its facing points toward the
                    // landing, and is 0 when the landing is directly below.
                    return new MoveCommand(MoveCommandType.DropDown, target, towards);
                default:
                    // Every other link type becomes a Fall.
                    return new MoveCommand(MoveCommandType.Fall, target, link.FacingDirection != 0 ? link.FacingDirection : towards);
            }
        }

        private static PlatformRouteCost MeasureRoute(PlatformSearchGraphSnapshot snapshot, PlatformSearchTargetResult route, Vector2 start,
            Endpoints endpoints)
        {
            // Uses unscaled physics gravity with a floor of 0.01, so the times below ignore the
            // agent's gravity scale.
            float gravity = Mathf.Max(0.01f, Mathf.Abs(Physics2D.gravity.y));
            // The lead and tail cover the horizontal gaps between the query points and their
            // nodes, which the search cost does not include.
            float lead = Mathf.Abs(snapshot.GetNode(endpoints.StartNode).Position.x - start.x);
            float walk = lead;
            float air = 0f;
            int jumps = 0, falls = 0, drops = 0, wallJumps = 0;
            foreach (int linkId in route.LinkIds)
            {
                PlatformLinkData link = snapshot.GetLinkData(linkId);
                Vector2 from = snapshot.GetNode(link.FromNodeId).Position;
                Vector2 to = snapshot.GetNode(link.ToNodeId).Position;
                switch (link.LinkType)
                {
                    case PlatformLinkType.Walk: walk += Mathf.Abs(to.x - from.x); break;
                    case PlatformLinkType.Jump: jumps++; air += link.FlightTime; break;
                    case PlatformLinkType.WallJump: wallJumps++; air += link.FlightTime; break;
                    // The time in the air is sqrt(2h/g) from rest. A drop of 4.905 under gravity
                    // 9.81 takes 1 second, and a link that ends higher counts as 0.
                    case PlatformLinkType.DropThrough: drops++; air += Mathf.Sqrt(2f * Mathf.Max(0f, from.y - to.y) / gravity); break;
                    default: falls++; air += Mathf.Sqrt(2f * Mathf.Max(0f, from.y - to.y) / gravity); break;
                }
            }
            float tail = Mathf.Abs(endpoints.ResolvedTarget.x - snapshot.GetNode(endpoints.TargetNode).Position.x);
            // The total adds the lead and tail to the backend cost. The walk figure already holds
            // the lead and the horizontal lengths of the walk links, and the tail is added here.
            return new PlatformRouteCost(route.Cost + lead + tail, walk + tail, air, jumps, falls, drops, wallJumps);
        }
    }
}
