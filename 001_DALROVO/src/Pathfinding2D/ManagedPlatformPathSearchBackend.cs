/*
 * Runs an A* search over a PlatformSearchGraphSnapshot and returns the answer within the same
 * call. PrepareGraph only records the identity and revision of the last graph it was given, so
 * IsGraphReady can answer. Search takes the graph from each request and does not consult that
 * record. Submit runs the search, passes the result to the optional callback before returning, and
 * wraps it as rejected or immediate. During a search, arrays indexed by node index hold the best
 * known cost, the link id that reached each node and whether the node is closed; routes are
 * rebuilt from those link ids afterwards.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// The stock backend: an A* search on the calling thread, answered immediately. The estimate
    /// is half the straight distance to the nearest open target, which never exceeds a link's
    /// price. Several targets are searched in one pass; an unreachable target with partial paths
    /// allowed resolves to the expanded node nearest to it.
    /// </summary>
    public sealed class ManagedPlatformPathSearchBackend : IPlatformPathSearchBackend
    {
        /// <summary>
        /// Multiplies the straight distance to the nearest open target. A smaller factor makes the
        /// search expand more nodes before it reaches a target.
        /// </summary>
        private const float HeuristicScale = 0.5f;
        /// <summary>
        /// The value -1 means nothing has been prepared yet. Both fields change together, and only
        /// for a non-null graph.
        /// </summary>
        private long preparedIdentity = -1L;
        private long preparedRevision = -1L;

        public string BackendId => "telnolio.managed";
        public int BackendRevision => 1;

        public PlatformPathSearchBackendCapabilities Capabilities =>
            PlatformPathSearchBackendCapabilities.ImmediateResults | PlatformPathSearchBackendCapabilities.MultipleTargets |
            PlatformPathSearchBackendCapabilities.PartialPaths | PlatformPathSearchBackendCapabilities.Deadlines;

        public PlatformSearchGraphPreparation PrepareGraph(PlatformSearchGraphSnapshot graph,
            Action<PlatformSearchGraphPreparation> completed = null)
        {
            // A null graph gives a failed preparation and leaves the recorded identity alone, so a
            // graph prepared earlier still reports ready.
            PlatformSearchGraphPreparation preparation = graph == null
                ? PlatformSearchGraphPreparation.Failed(null, PlatformSearchFailureReason.InvalidRequest)
                : PlatformSearchGraphPreparation.Ready(graph);
            if (graph != null)
            {
                preparedIdentity = graph.GraphIdentity;
                preparedRevision = graph.GraphRevision;
            }
            completed?.Invoke(preparation);
            return preparation;
        }

        public bool IsGraphReady(long graphIdentity, long graphRevision) =>
            preparedIdentity == graphIdentity && preparedRevision == graphRevision;

        public PlatformSearchSubmission Submit(PlatformSearchRequest request, Action<PlatformSearchResult> completed = null)
        {
            // The search finishes before the callback runs, so the caller receives the same result
            // through the callback and through the returned submission.
            PlatformSearchResult result = Search(request);
            completed?.Invoke(result);
            // Only InvalidRequest is rejected; NoPath and DeadlineExceeded still come back as
            // immediate results that carry their failure reason.
            return result.FailureReason == PlatformSearchFailureReason.InvalidRequest
                ? PlatformSearchSubmission.Rejected(result)
                : PlatformSearchSubmission.Immediate(result);
        }

        private PlatformSearchResult Search(PlatformSearchRequest request)
        {
            PlatformSearchGraphSnapshot graph = request?.Graph;
            // A missing graph, an empty target list, an invalid cost context or an unknown source
            // fails before any allocation. A single unknown target id fails the whole request
            // rather than being skipped.
            if (graph == null || request.TargetCount == 0 || !request.CostContext.IsValid ||
                !graph.TryGetNodeIndex(request.SourceNodeId, out int source))
                return PlatformSearchResult.Failed(request, BackendId, BackendRevision, PlatformSearchFailureReason.InvalidRequest);
            var targetIndices = new int[request.TargetCount];
            for (int i = 0; i < targetIndices.Length; i++)
            {
                if (!graph.TryGetNodeIndex(request.GetTargetNodeId(i), out targetIndices[i]))
                    return PlatformSearchResult.Failed(request, BackendId, BackendRevision, PlatformSearchFailureReason.InvalidRequest);
            }

            // An infinite cost and a parent of -1 mark a node as not yet reached. The source keeps
            // parent -1, which is where Reconstruct stops.
            int count = graph.NodeCount;
            var cost = new float[count];
            var parentLink = new int[count];
            var closed = new bool[count];
            for (int i = 0; i < count; i++)
            {
                cost[i] = float.PositiveInfinity;
                parentLink[i] = -1;
            }
            // PriorityQueue has no decrease-key. A node whose cost improves is enqueued again, and
            // its older, dearer entries are discarded by the closed check when they are dequeued.
            var open = new PriorityQueue<int, float>();
            cost[source] = 0f;
            open.Enqueue(source, Estimate(graph, source, targetIndices, closed));
            int remaining = CountOpenTargets(targetIndices, closed);
            long expanded = 0L;
            long peak = 1L;
            bool deadlineHit = false;
            // The loop ends when every target is closed or the frontier is empty. A target counts
            // only once it is dequeued, so its cost is final by then.
            while (open.Count > 0 && remaining > 0)
            {
                int current = open.Dequeue();
                if (closed[current])
                    continue;
                closed[current] = true;
                expanded++;
                // Open targets are recounted only when the closed node is itself a target.
                if (Array.IndexOf(targetIndices, current) >= 0)
                    remaining = CountOpenTargets(targetIndices, closed);
                // The clock is read only on every 64th expansion (64, 128, …), and a zero deadline
                // disables the check. The node closed just before the break stays closed, so a
                // target dequeued here still gets a route, although its links are never relaxed.
                if (request.DeadlineTimestamp > 0L && (expanded & 63) == 0 && Stopwatch.GetTimestamp() > request.DeadlineTimestamp)
                {
                    deadlineHit = true;
                    break;
                }
                int links = graph.GetOutgoingLinkCount(current);
                for (int slot = 0; slot < links; slot++)
                {
                    PlatformSearchLink link = graph.GetOutgoingLink(current, slot);
                    int next = link.ToNodeIndex;
                    if (closed[next])
                        continue;
                    // The cost context prices each link together with its destination node. Only a
                    // strictly cheaper candidate replaces the old one, so on equal costs the first
                    // parent found is kept.
                    float candidate = cost[current] + request.CostContext.GetTraversalCost(link, graph.GetNode(next));
                    if (candidate >= cost[next])
                        continue;
                    cost[next] = candidate;
                    parentLink[next] = link.LinkId;
                    // The priority is the cost plus the estimate at the moment of enqueueing.
                    // Entries already in the queue keep their old estimate when a target closes
                    // later.
                    open.Enqueue(next, candidate + Estimate(graph, next, targetIndices, closed));
                    // Peak counts queue entries, including stale duplicates, so it can exceed the
                    // number of distinct open nodes.
                    peak = Math.Max(peak, open.Count);
                }
            }

            var results = new PlatformSearchTargetResult[targetIndices.Length];
            bool anyRoute = false;
            for (int i = 0; i < targetIndices.Length; i++)
            {
                int target = targetIndices[i];
                int requestedId = graph.GetNode(target).NodeId;
                // A closed target has an exact route. When the source is itself the target, the
                // route has no links and costs 0.
                if (closed[target])
                {
                    results[i] = new PlatformSearchTargetResult(requestedId, requestedId, true, false, cost[target],
                        Reconstruct(graph, parentLink, source, target));
                    anyRoute = true;
                    continue;
                }
                // When partial paths are allowed, the fallback is the closed node nearest the
                // target in straight distance. For a target at (10,0), closed nodes at (6,3) and
                // (8,0) lie 5 and 2 away, so (8,0) is chosen and reported under its own id.
                int nearest = request.AllowPartialPath ? NearestClosed(graph, closed, cost, graph.GetNode(target).Position) : -1;
                if (nearest >= 0)
                {
                    results[i] = new PlatformSearchTargetResult(requestedId, graph.GetNode(nearest).NodeId, false, true, cost[nearest],
                        Reconstruct(graph, parentLink, source, nearest));
                    anyRoute = true;
                    continue;
                }
                // Without a route, the target gets an infinite cost and null link ids.
                results[i] = new PlatformSearchTargetResult(requestedId, requestedId, false, false, float.PositiveInfinity, null);
            }
            // Any route, even a partial one, makes the whole search report None, even when the
            // deadline cut it short. DeadlineExceeded is reported only when no route was produced
            // at all.
            PlatformSearchFailureReason failure = anyRoute ? PlatformSearchFailureReason.None
                : deadlineHit ? PlatformSearchFailureReason.DeadlineExceeded : PlatformSearchFailureReason.NoPath;
            return new PlatformSearchResult(request.RequestRevision, graph.GraphIdentity, graph.GraphRevision, BackendId,
                BackendRevision, failure, results, expanded, peak);
        }

        private static int CountOpenTargets(int[] targets, bool[] closed)
        {
            int open = 0;
            foreach (int target in targets)
            {
                if (!closed[target])
                    open++;
            }
            return open;
        }

        /// <summary>
        /// Example: with a node at (0,0) and open targets at (3,4) and (6,8), the nearest target is
        /// 5 away, so the estimate is 2.5. Once every target is closed, the estimate is 0.
        /// </summary>
        private static float Estimate(PlatformSearchGraphSnapshot graph, int node, int[] targets, bool[] closed)
        {
            float best = float.PositiveInfinity;
            Vector2 position = graph.GetNode(node).Position;
            foreach (int target in targets)
            {
                if (!closed[target])
                    best = Mathf.Min(best, Vector2.Distance(position, graph.GetNode(target).Position));
            }
            return float.IsPositiveInfinity(best) ? 0f : best * HeuristicScale;
        }

        private static int NearestClosed(PlatformSearchGraphSnapshot graph, bool[] closed, float[] cost, Vector2 target)
        {
            int best = -1;
            float bestDistance = float.PositiveInfinity;
            for (int i = 0; i < closed.Length; i++)
            {
                if (!closed[i])
                    continue;
                float distance = Vector2.Distance(graph.GetNode(i).Position, target);
                // Distances within 0.0001 of each other count as a tie, and a tie goes to the node
                // with the lower path cost.
                if (distance < bestDistance - 0.0001f || (Mathf.Abs(distance - bestDistance) <= 0.0001f && cost[i] < cost[best]))
                {
                    best = i;
                    bestDistance = distance;
                }
            }
            return best;
        }

        /// <summary>
        /// Follows each stored link back to its FromNodeIndex until it reaches the source or a node
        /// with no parent. The count limit stops the walk after NodeCount + 1 links even if the
        /// chain never reaches the source. The list is then reversed into source-to-target order.
        /// </summary>
        private static int[] Reconstruct(PlatformSearchGraphSnapshot graph, int[] parentLink, int source, int target)
        {
            var linkIds = new List<int>();
            int current = target;
            while (current != source && parentLink[current] >= 0 && linkIds.Count <= graph.NodeCount)
            {
                PlatformSearchLink link = graph.GetLink(parentLink[current]);
                linkIds.Add(link.LinkId);
                current = link.FromNodeIndex;
            }
            linkIds.Reverse();
            return linkIds.ToArray();
        }
    }
}
