/*
 * Builds a search view from the generator's node and link lists. Each node becomes a search node
 * at the same index, and each link keeps its list index as its id. Per-node arrays of outgoing and
 * incoming link ids give direct adjacency lookup. Surface segments are copied so a position can be
 * resolved to the surface it stands on or falls to, while nearest-node lookup scans every node.
 * All inputs are copied into arrays at construction, so later changes to the lists do not reach
 * the snapshot.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// Immutable copy of a committed graph that searches run on, with outgoing and incoming
    /// link tables per node. Identity names the generator, revision the commit.
    /// </summary>
    public sealed class PlatformSearchGraphSnapshot
    {
        /// <summary>
        /// Indexed by node id, because node ids equal the generator's list indices.
        /// </summary>
        private readonly PlatformSearchNode[] nodes;
        private readonly PlatformSearchLink[] links;
        /// <summary>
        /// outgoing[n] holds the ids of links leaving node n in link-list order; incoming does the
        /// same for links arriving at n.
        /// </summary>
        private readonly int[][] outgoing;
        private readonly int[][] incoming;
        /// <summary>
        /// Full link records at the same ids as links, reached only internally through GetLinkData.
        /// </summary>
        private readonly PlatformLinkData[] linkData;
        /// <summary>
        /// Empty rather than null when no segments are given, so FindSurfaceBelow then returns
        /// null.
        /// </summary>
        private readonly PlatformSurfaceSegment[] segments;

        public long GraphIdentity { get; }
        public long GraphRevision { get; }
        public int SearchCostPolicyRevision { get; }
        public int NodeCount => nodes.Length;
        public int LinkCount => links.Length;

        public PlatformSearchGraphSnapshot(long graphIdentity, long graphRevision, List<PlatformNodeData> nodeData,
            List<PlatformLinkData> linkData, List<PlatformSurfaceSegment> surfaceSegments = null,
            int searchCostPolicyRevision = PlatformPathSearchCostContext.CurrentPolicyRevision)
        {
            this.linkData = linkData.ToArray();
            segments = surfaceSegments != null ? surfaceSegments.ToArray() : new PlatformSurfaceSegment[0];
            GraphIdentity = graphIdentity;
            GraphRevision = graphRevision;
            SearchCostPolicyRevision = searchCostPolicyRevision;
            nodes = new PlatformSearchNode[nodeData.Count];
            for (int i = 0; i < nodes.Length; i++)
                nodes[i] = new PlatformSearchNode(nodeData[i].NodeId, nodeData[i].Position, nodeData[i].SurfaceGroupId, nodeData[i].IsOneWay);
            links = new PlatformSearchLink[linkData.Count];
            var outLists = new List<int>[nodes.Length];
            var inLists = new List<int>[nodes.Length];
            for (int i = 0; i < nodes.Length; i++)
            {
                outLists[i] = new List<int>();
                inLists[i] = new List<int>();
            }
            for (int i = 0; i < links.Length; i++)
            {
                PlatformLinkData link = linkData[i];
                // The link's id is its list position i, so GetLink and GetLinkData share one
                // index.
                links[i] = new PlatformSearchLink(i, link.FromNodeId, link.ToNodeId, link.LinkType, link.Cost);
                // FromNodeId and ToNodeId are used directly as array indices, so a link naming a
                // node outside the node list throws here.
                outLists[link.FromNodeId].Add(i);
                inLists[link.ToNodeId].Add(i);
            }
            // Each list becomes an exact-size array once; a node without links gets an empty
            // array, never null.
            outgoing = new int[nodes.Length][];
            incoming = new int[nodes.Length][];
            for (int i = 0; i < nodes.Length; i++)
            {
                outgoing[i] = outLists[i].ToArray();
                incoming[i] = inLists[i].ToArray();
            }
        }

        public PlatformSearchNode GetNode(int index) => nodes[index];
        public PlatformSearchLink GetLink(int linkId) => links[linkId];
        internal PlatformLinkData GetLinkData(int linkId) => linkData[linkId];

        /// <summary>
        /// The committed surface the position stands on (within the vertical tolerance, nearest
        /// in height), or, with a drop allowance, the highest surface at most that far below it.
        /// </summary>
        internal PlatformSurfaceSegment FindSurfaceBelow(Vector2 position, float verticalTolerance, float maxDrop)
        {
            PlatformSurfaceSegment standing = null;
            PlatformSurfaceSegment below = null;
            for (int i = 0; i < segments.Length; i++)
            {
                PlatformSurfaceSegment candidate = segments[i];
                // The segment must span x, widened by 0.05 on each side; a segment from 2 to 4
                // accepts x from 1.95 to 4.05.
                if (!candidate.ContainsX(position.x, 0.05f))
                    continue;
                // Positive height means the position is above the surface.
                float height = position.y - candidate.Y;
                if (Mathf.Abs(height) <= verticalTolerance)
                {
                    // Within tolerance the surface nearest in absolute height wins, whether above
                    // or below; on a tie the earlier segment stays.
                    if (standing == null || Mathf.Abs(height) < Mathf.Abs(position.y - standing.Y))
                        standing = candidate;
                }
                else if (height > 0f && height <= maxDrop && (below == null || candidate.Y > below.Y))
                {
                    // Otherwise the surface must lie below by more than the tolerance and at most
                    // maxDrop; the highest of these is kept.
                    below = candidate;
                }
            }
            // A standing surface beats any below. At y 5 with tolerance 0.35 and maxDrop 3,
            // surfaces at 4.8, 3 and 1 give 4.8; without 4.8 the answer is 3; with only 1 it is
            // null. With maxDrop 0 only standing counts.
            return standing ?? below;
        }
        /// <summary>
        /// Adjacency is read as a count plus a slot from 0 to count - 1, with no allocation;
        /// out-of-range indices throw.
        /// </summary>
        public int GetOutgoingLinkCount(int nodeIndex) => outgoing[nodeIndex].Length;
        public PlatformSearchLink GetOutgoingLink(int nodeIndex, int slot) => links[outgoing[nodeIndex][slot]];
        public int GetIncomingLinkCount(int nodeIndex) => incoming[nodeIndex].Length;
        public PlatformSearchLink GetIncomingLink(int nodeIndex, int slot) => links[incoming[nodeIndex][slot]];

        /// <summary>
        /// Node ids are the generator's list indices, so this is a range check.
        /// </summary>
        public bool TryGetNodeIndex(int nodeId, out int index)
        {
            index = nodeId;
            // The uint cast turns a negative id into a huge value, so one comparison rejects
            // negatives and ids at or past NodeCount; index holds the id even on failure.
            return (uint)nodeId < (uint)nodes.Length;
        }

        /// <summary>
        /// Index of the node nearest to the position within the distance, or -1. With a surface
        /// group of 0 or more only that surface's nodes count.
        /// </summary>
        public int FindNearestNodeIndex(Vector2 position, float maxDistance, int surfaceGroupId = -1)
        {
            int best = -1;
            // Squared distances avoid square roots; starting at maxDistance squared keeps only
            // nodes in range.
            float bestDistance = maxDistance * maxDistance;
            for (int i = 0; i < nodes.Length; i++)
            {
                // A negative group id, such as the default -1, disables the filter.
                if (surfaceGroupId >= 0 && nodes[i].SurfaceGroupId != surfaceGroupId)
                    continue;
                float distance = (nodes[i].Position - position).sqrMagnitude;
                // With <=, a node exactly at maxDistance counts, and a later node at equal
                // distance replaces the earlier one.
                if (distance <= bestDistance)
                {
                    bestDistance = distance;
                    best = i;
                }
            }
            return best;
        }
    }
}
