/*
 * Answers single-target path queries from cached reverse shortest-path trees, each built by
 * running Dijkstra backwards from one target over incoming links so that any source can later be
 * walked forward to it. Trees live in a static dictionary keyed by graph identity and revision,
 * target node, cost context key, and backend id and revision. A tree is built only on the third
 * request for the same key, counted in a separate warmup dictionary. Both dictionaries share one
 * access counter for least-recently-used eviction. InvalidateOlderRevisions drops entries for
 * other revisions of a graph, and a false return from TrySearch leaves result null.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TelnoLio.Pathfinding2D;

namespace DALROVO.PlatformNavigation
{
    internal static class PlatformNavigationReverseTreeCache
    {
        /// <summary>
        /// Cap on built trees; once a build pushes the count past it, the least recently accessed
        /// tree is removed.
        /// </summary>
        private const int MaxEntries = 128;
        /// <summary>
        /// Cap on warmup counters; it also bounds the heap's starting capacity in CacheEntry.Build.
        /// </summary>
        private const int MaxWarmupEntries = 256;
        /// <summary>
        /// Requests for one key before a tree is built: the first two return false, and the third
        /// builds.
        /// </summary>
        private const int BuildRequestThreshold = 3;
        /// <summary>
        /// Tolerance used for relaxation, stale-entry skipping and heap ordering, so costs this
        /// close count as equal.
        /// </summary>
        private const float CostEpsilon = 0.00001f;
        private static readonly Dictionary<CacheKey, CacheEntry> Entries = new Dictionary<CacheKey, CacheEntry>();
        private static readonly Dictionary<CacheKey, WarmupEntry> Warmups = new Dictionary<CacheKey, WarmupEntry>();
        /// <summary>
        /// Strictly increasing stamp shared by built and warmup entries; the lowest stamp marks the
        /// least recently used.
        /// </summary>
        private static long accessSequence;

        /// <summary>
        /// Counts lookups served by an existing tree, while BuildCount counts trees built;
        /// ResetForTests zeroes both.
        /// </summary>
        internal static long HitCount { get; private set; }
        internal static long BuildCount { get; private set; }

        /// <summary>
        /// Returns false with a null result when the request cannot be served here: no graph, not
        /// exactly one target, an invalid cost context or one for another policy revision, a
        /// deadline, partial paths allowed, an unknown source or target, or a key still warming up.
        /// When it returns true, an unreachable target still gives a result, with reason NoPath.
        /// </summary>
        internal static bool TrySearch(
            PlatformSearchRequest request,
            string backendId,
            int backendRevision,
            out PlatformSearchResult result)
        {
            result = null;
            if (request?.Graph == null || request.TargetCount != 1 || !request.CostContext.IsValid)
                return false;
            // A full tree build ignores deadlines and never yields a partial path, so these
            // requests are declined.
            if (request.DeadlineTimestamp > 0L || request.AllowPartialPath)
                return false;

            PlatformSearchGraphSnapshot graph = request.Graph;
            // Declines when the cost context belongs to a policy revision other than the one the
            // snapshot was built with.
            if (request.CostContext.PolicyRevision != graph.SearchCostPolicyRevision)
                return false;
            if (!graph.TryGetNodeIndex(request.SourceNodeId, out int sourceIndex))
                return false;

            PlatformSearchTargetResult[] targetResults = new PlatformSearchTargetResult[request.TargetCount];
            bool anyReachable = false;
            long expandedNodes = 0L;
            long openSetPeak = 0L;
            // Runs exactly once, because the guard above demands TargetCount == 1.
            for (int targetIndex = 0; targetIndex < request.TargetCount; targetIndex++)
            {
                int targetNodeId = request.GetTargetNodeId(targetIndex);
                if (!graph.TryGetNodeIndex(targetNodeId, out int targetSlot))
                    return false;
                if (!TryGetOrBuild(graph, targetNodeId, targetSlot, request.CostContext,
                    backendId, backendRevision, out CacheEntry entry, out bool built))
                {
                    return false;
                }
                // Only a fresh build adds to the expansion statistics, so a cache hit reports 0
                // expanded nodes and an open-set peak of 0.
                if (built)
                {
                    expandedNodes += entry.ExpandedNodes;
                    openSetPeak = Math.Max(openSetPeak, entry.OpenSetPeak);
                }
                // Failure here means the source cannot reach the target in this tree; the target
                // is recorded with infinite cost and no links, and the request still counts as
                // answered.
                if (!entry.TryReconstruct(graph, sourceIndex, out int[] linkIds, out float cost))
                {
                    targetResults[targetIndex] = new PlatformSearchTargetResult(
                        targetNodeId,
                        targetNodeId,
                        false,
                        false,
                        float.PositiveInfinity,
                        Array.Empty<int>());
                    continue;
                }
                anyReachable = true;
                targetResults[targetIndex] = new PlatformSearchTargetResult(
                    targetNodeId, targetNodeId, true, false, cost, linkIds);
            }

            // NoPath is reported only when no target was reachable.
            result = new PlatformSearchResult(
                request.RequestRevision,
                graph.GraphIdentity,
                graph.GraphRevision,
                backendId,
                backendRevision,
                anyReachable ? PlatformSearchFailureReason.None : PlatformSearchFailureReason.NoPath,
                targetResults,
                expandedNodes,
                openSetPeak);
            return true;
        }

        /// <summary>
        /// Removes every built and warmup entry of the given graph identity whose revision differs,
        /// newer ones included. Example: for identity 7 and revision 5, keys (7,4) and (7,6) go and
        /// (8,4) stays. Keys are collected first because a Dictionary cannot be changed while it is
        /// enumerated.
        /// </summary>
        internal static void InvalidateOlderRevisions(
            long graphIdentity,
            long graphRevision)
        {
            if (Entries.Count == 0 && Warmups.Count == 0)
                return;

            List<CacheKey> toRemove = new List<CacheKey>();
            foreach (CacheKey key in Entries.Keys)
            {
                if (key.GraphIdentity == graphIdentity && key.GraphRevision != graphRevision)
                    toRemove.Add(key);
            }
            for (int index = 0; index < toRemove.Count; index++)
                Entries.Remove(toRemove[index]);

            toRemove.Clear();
            foreach (CacheKey key in Warmups.Keys)
            {
                if (key.GraphIdentity == graphIdentity && key.GraphRevision != graphRevision)
                    toRemove.Add(key);
            }
            for (int index = 0; index < toRemove.Count; index++)
                Warmups.Remove(toRemove[index]);
        }

        /// <summary>
        /// Restarting accessSequence at 0 is harmless only because both dictionaries are emptied
        /// with it.
        /// </summary>
        internal static void ResetForTests()
        {
            Entries.Clear();
            Warmups.Clear();
            accessSequence = 0L;
            HitCount = 0L;
            BuildCount = 0L;
        }

        /// <summary>
        /// targetIndex is the node's slot in the snapshot and is used for the build, while
        /// targetNodeId goes into the key. On a hit it refreshes the stamp. On a miss it defers to
        /// the warmup count and returns false until the threshold is reached, then builds, stores
        /// and evicts.
        /// </summary>
        private static bool TryGetOrBuild(
            PlatformSearchGraphSnapshot graph,
            int targetNodeId,
            int targetIndex,
            PlatformPathSearchCostContext costContext,
            string backendId,
            int backendRevision,
            out CacheEntry entry,
            out bool built)
        {
            CacheKey key = new CacheKey(
                graph.GraphIdentity,
                graph.GraphRevision,
                targetNodeId,
                costContext.Key,
                backendId,
                backendRevision);
            if (Entries.TryGetValue(key, out entry))
            {
                entry.LastAccess = ++accessSequence;
                HitCount++;
                built = false;
                return true;
            }
            if (!HasReachedBuildThreshold(key))
            {
                entry = null;
                built = false;
                return false;
            }

            entry = CacheEntry.Build(graph, targetIndex, costContext, ++accessSequence);
            Entries.Add(key, entry);
            BuildCount++;
            built = true;
            // Eviction runs after the add, so the count briefly reaches MaxEntries + 1; the new
            // tree holds the highest stamp and so is never the one removed.
            EvictIfNeeded();
            return true;
        }

        /// <summary>
        /// Trace for one key: the first call stores a count of 1 and returns false, the second
        /// raises it to 2 and returns false, and the third reaches 3, removes the counter and
        /// returns true. If the counter is evicted in between, counting starts again.
        /// </summary>
        private static bool HasReachedBuildThreshold(CacheKey key)
        {
            if (!Warmups.TryGetValue(key, out WarmupEntry warmup))
            {
                // The new counter holds the highest stamp, so the eviction that follows can only
                // remove an older one.
                Warmups.Add(key, new WarmupEntry(1, ++accessSequence));
                EvictWarmupsIfNeeded();
                return false;
            }

            // WarmupEntry is a class, so this increment changes the stored instance and needs no
            // write-back.
            warmup.RequestCount++;
            warmup.LastAccess = ++accessSequence;
            if (warmup.RequestCount < BuildRequestThreshold)
                return false;

            // Once the tree is built the counter goes, so a tree later evicted from Entries needs
            // three more requests to return.
            Warmups.Remove(key);
            return true;
        }

        /// <summary>
        /// Each removal scans every entry for the lowest LastAccess, so eviction costs linear time
        /// per removed entry. found stays false only if every stamp is long.MaxValue, which ends
        /// the loop instead of spinning.
        /// </summary>
        private static void EvictIfNeeded()
        {
            while (Entries.Count > MaxEntries)
            {
                CacheKey oldestKey = default;
                long oldestAccess = long.MaxValue;
                bool found = false;
                foreach (KeyValuePair<CacheKey, CacheEntry> pair in Entries)
                {
                    if (pair.Value.LastAccess >= oldestAccess)
                        continue;
                    oldestAccess = pair.Value.LastAccess;
                    oldestKey = pair.Key;
                    found = true;
                }
                if (!found)
                    return;
                Entries.Remove(oldestKey);
            }
        }

        /// <summary>
        /// Same least-recently-used policy as EvictIfNeeded, applied to warmup counters.
        /// </summary>
        private static void EvictWarmupsIfNeeded()
        {
            while (Warmups.Count > MaxWarmupEntries)
            {
                CacheKey oldestKey = default;
                long oldestAccess = long.MaxValue;
                bool found = false;
                foreach (KeyValuePair<CacheKey, WarmupEntry> pair in Warmups)
                {
                    if (pair.Value.LastAccess >= oldestAccess)
                        continue;
                    oldestAccess = pair.Value.LastAccess;
                    oldestKey = pair.Key;
                    found = true;
                }
                if (!found)
                    return;
                Warmups.Remove(oldestKey);
            }
        }

        /// <summary>
        /// Value key whose equality covers all six fields, with the backend id compared ordinally.
        /// A null backend id is stored as empty, so null and empty ids give the same key.
        /// </summary>
        private readonly struct CacheKey : IEquatable<CacheKey>
        {
            /// <summary>
            /// The graph fields are internal so that InvalidateOlderRevisions can filter keys by
            /// them.
            /// </summary>
            internal readonly long GraphIdentity;
            internal readonly long GraphRevision;
            private readonly int targetNodeId;
            private readonly long costContextKey;
            private readonly string backendId;
            private readonly int backendRevision;

            internal CacheKey(
                long graphIdentity,
                long graphRevision,
                int targetNodeId,
                long costContextKey,
                string backendId,
                int backendRevision)
            {
                GraphIdentity = graphIdentity;
                GraphRevision = graphRevision;
                this.targetNodeId = targetNodeId;
                this.costContextKey = costContextKey;
                this.backendId = backendId ?? string.Empty;
                this.backendRevision = backendRevision;
            }

            public bool Equals(CacheKey other)
            {
                return GraphIdentity == other.GraphIdentity
                    && GraphRevision == other.GraphRevision
                    && targetNodeId == other.targetNodeId
                    && costContextKey == other.costContextKey
                    && backendRevision == other.backendRevision
                    && string.Equals(backendId, other.backendId, StringComparison.Ordinal);
            }

            public override bool Equals(object obj)
            {
                return obj is CacheKey other && Equals(other);
            }

            public override int GetHashCode()
            {
                // Multiply-by-397 and XOR combine; unchecked lets the multiplication wrap instead
                // of throwing on overflow.
                unchecked
                {
                    int hash = GraphIdentity.GetHashCode();
                    hash = (hash * 397) ^ GraphRevision.GetHashCode();
                    hash = (hash * 397) ^ targetNodeId;
                    hash = (hash * 397) ^ costContextKey.GetHashCode();
                    hash = (hash * 397) ^ backendRevision;
                    hash = (hash * 397) ^ (backendId?.GetHashCode() ?? 0);
                    return hash;
                }
            }
        }

        /// <summary>
        /// One target's reverse tree: distances[i] is the cost from node i to the target, and
        /// nextLinkIds[i] is the link leaving node i on that path, or -1 when there is none.
        /// </summary>
        private sealed class CacheEntry
        {
            private readonly float[] distances;
            private readonly int[] nextLinkIds;
            private readonly int targetIndex;
            internal long LastAccess;

            internal long ExpandedNodes { get; }
            internal long OpenSetPeak { get; }

            private CacheEntry(
                float[] distances,
                int[] nextLinkIds,
                int targetIndex,
                long lastAccess,
                long expandedNodes,
                long openSetPeak)
            {
                this.distances = distances;
                this.nextLinkIds = nextLinkIds;
                this.targetIndex = targetIndex;
                LastAccess = lastAccess;
                ExpandedNodes = expandedNodes;
                OpenSetPeak = openSetPeak;
            }

            /// <summary>
            /// Dijkstra outward from the target along incoming links, so each settled distance is
            /// the cost of travelling from that node to the target. The heap has no decrease-key:
            /// improved nodes are pushed again, and stale copies are skipped when they are popped.
            /// </summary>
            internal static CacheEntry Build(
                PlatformSearchGraphSnapshot graph,
                int targetIndex,
                PlatformPathSearchCostContext costContext,
                long access)
            {
                int nodeCount = graph.NodeCount;
                float[] distances = new float[nodeCount];
                int[] nextLinkIds = new int[nodeCount];
                bool[] finalized = new bool[nodeCount];
                for (int index = 0; index < nodeCount; index++)
                {
                    distances[index] = float.PositiveInfinity;
                    nextLinkIds[index] = -1;
                }

                // Starting capacity is LinkCount + 1 clamped to 4..256; for example, 10 links give
                // 11, 0 links give 4 and 1000 links give 256. The list grows beyond that if
                // needed.
                MinHeap heap = new MinHeap(Math.Max(4, Math.Min(
                    graph.LinkCount + 1, MaxWarmupEntries)));
                distances[targetIndex] = 0f;
                heap.Push(targetIndex, 0f);
                long expandedNodes = 0L;
                // Starts at 1 to count the target already in the heap.
                long openSetPeak = 1L;
                while (heap.Count > 0)
                {
                    HeapEntry current = heap.Pop();
                    int currentIndex = current.NodeIndex;
                    // Skips copies whose node is already settled or whose cost was superseded by a
                    // cheaper push.
                    if (finalized[currentIndex] || current.Cost > distances[currentIndex] + CostEpsilon)
                        continue;
                    finalized[currentIndex] = true;
                    expandedNodes++;

                    int incomingCount = graph.GetIncomingLinkCount(currentIndex);
                    for (int slot = 0; slot < incomingCount; slot++)
                    {
                        PlatformSearchLink link = graph.GetIncomingLink(currentIndex, slot);
                        int fromIndex = link.FromNodeIndex;
                        if (finalized[fromIndex])
                            continue;
                        // The cost is computed from the link and the node it leads into, the one
                        // being expanded.
                        float traversalCost = costContext.GetTraversalCost(link, graph.GetNode(currentIndex));
                        float candidateCost = distances[currentIndex] + traversalCost;
                        // A candidate within epsilon of the current distance replaces it only if
                        // its link id is lower. Example: two links both giving 5.000003 against a
                        // stored 5.0; the smaller LinkId becomes the next link whatever order the
                        // links come in.
                        bool improves = candidateCost + CostEpsilon < distances[fromIndex];
                        bool equalWithLowerLinkId = Mathf.Abs(candidateCost - distances[fromIndex]) <= CostEpsilon
                            && (nextLinkIds[fromIndex] < 0 || link.LinkId < nextLinkIds[fromIndex]);
                        if (!improves && !equalWithLowerLinkId)
                            continue;
                        distances[fromIndex] = candidateCost;
                        nextLinkIds[fromIndex] = link.LinkId;
                        heap.Push(fromIndex, candidateCost);
                        openSetPeak = Math.Max(openSetPeak, heap.Count);
                    }
                }

                return new CacheEntry(distances, nextLinkIds, targetIndex, access,
                    expandedNodes, openSetPeak);
            }

            /// <summary>
            /// Follows nextLinkIds from the source and collects link ids in travel order, reporting
            /// the stored distance as the cost. A source equal to the target gives true with no
            /// links and cost 0. It fails on an unreachable source, a bad link, or a walk that does
            /// not reach the target within NodeCount steps, which also stops a cycle from looping
            /// forever.
            /// </summary>
            internal bool TryReconstruct(
                PlatformSearchGraphSnapshot graph,
                int sourceIndex,
                out int[] linkIds,
                out float cost)
            {
                cost = distances[sourceIndex];
                if (float.IsPositiveInfinity(cost))
                {
                    linkIds = Array.Empty<int>();
                    return false;
                }
                if (sourceIndex == targetIndex)
                {
                    linkIds = Array.Empty<int>();
                    return true;
                }
                List<int> selectedLinkIds = new List<int>();
                int current = sourceIndex;
                for (int guard = 0; guard < graph.NodeCount && current != targetIndex; guard++)
                {
                    int linkId = nextLinkIds[current];
                    // The unsigned cast rejects -1 and ids of LinkCount or more in one comparison;
                    // link ids are used directly as indices into the snapshot's links.
                    if ((uint)linkId >= (uint)graph.LinkCount)
                    {
                        linkIds = Array.Empty<int>();
                        return false;
                    }
                    PlatformSearchLink link = graph.GetLink(linkId);
                    // Rejects a tree whose link does not start at the node being walked in the
                    // current snapshot.
                    if (link.FromNodeIndex != current)
                    {
                        linkIds = Array.Empty<int>();
                        return false;
                    }
                    selectedLinkIds.Add(link.LinkId);
                    current = link.ToNodeIndex;
                }
                if (current != targetIndex)
                {
                    linkIds = Array.Empty<int>();
                    return false;
                }
                linkIds = selectedLinkIds.ToArray();
                return true;
            }
        }

        private sealed class WarmupEntry
        {
            internal int RequestCount;
            internal long LastAccess;

            internal WarmupEntry(
                int requestCount,
                long lastAccess)
            {
                RequestCount = requestCount;
                LastAccess = lastAccess;
            }
        }

        /// <summary>
        /// Sequence records push order and gives the final tie-break in ComesBefore.
        /// </summary>
        private readonly struct HeapEntry
        {
            internal readonly int NodeIndex;
            internal readonly float Cost;
            internal readonly long Sequence;

            internal HeapEntry(
                int nodeIndex,
                float cost,
                long sequence)
            {
                NodeIndex = nodeIndex;
                Cost = cost;
                Sequence = sequence;
            }
        }

        /// <summary>
        /// Binary min-heap stored in a List, with the children of i at 2i+1 and 2i+2, ordered by
        /// ComesBefore.
        /// </summary>
        private sealed class MinHeap
        {
            private readonly List<HeapEntry> entries;
            private long sequence;

            internal int Count => entries.Count;

            internal MinHeap(int capacity)
            {
                entries = new List<HeapEntry>(capacity);
            }

            /// <summary>
            /// Appends the entry and sifts it up while it comes before its parent.
            /// </summary>
            internal void Push(int nodeIndex, float cost)
            {
                entries.Add(new HeapEntry(nodeIndex, cost, sequence++));
                int child = entries.Count - 1;
                while (child > 0)
                {
                    int parent = (child - 1) / 2;
                    if (!ComesBefore(entries[child], entries[parent]))
                        break;
                    Swap(child, parent);
                    child = parent;
                }
            }

            /// <summary>
            /// Moves the last entry to the root and sifts it down toward the better child. Callers
            /// check Count first, because an empty heap throws on entries[0].
            /// </summary>
            internal HeapEntry Pop()
            {
                HeapEntry result = entries[0];
                int lastIndex = entries.Count - 1;
                entries[0] = entries[lastIndex];
                entries.RemoveAt(lastIndex);
                int parent = 0;
                while (true)
                {
                    int left = parent * 2 + 1;
                    if (left >= entries.Count)
                        break;
                    int right = left + 1;
                    int next = right < entries.Count && ComesBefore(entries[right], entries[left])
                        ? right
                        : left;
                    if (!ComesBefore(entries[next], entries[parent]))
                        break;
                    Swap(parent, next);
                    parent = next;
                }
                return result;
            }

            /// <summary>
            /// Costs within epsilon count as equal, then the lower node index wins, then the
            /// earlier push. Example: 2.000001 and 2.000005 tie on cost, so node index decides.
            /// </summary>
            private static bool ComesBefore(HeapEntry a, HeapEntry b)
            {
                if (a.Cost < b.Cost - CostEpsilon)
                    return true;
                if (a.Cost > b.Cost + CostEpsilon)
                    return false;
                if (a.NodeIndex != b.NodeIndex)
                    return a.NodeIndex < b.NodeIndex;
                return a.Sequence < b.Sequence;
            }

            private void Swap(int a, int b)
            {
                HeapEntry temporary = entries[a];
                entries[a] = entries[b];
                entries[b] = temporary;
            }
        }
    }
}
