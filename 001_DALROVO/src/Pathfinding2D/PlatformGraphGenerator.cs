/*
 * Turns the tops of platform colliders inside a scan box into surface segments, evenly spaced
 * nodes and two-way walk links, and answers lookups over them. GeneratePlatformGraph gathers the
 * colliders, AddSurfacesOf samples each top for standing room and yields raw runs,
 * BuildFromColliders sorts and joins those runs, and AddSegment numbers each kept segment and
 * places its nodes and links. Node ids and segment GroupIds are list indices, so AddLink,
 * TryGetSurfaceSegment and the node lookups all rely on that numbering. BeginBuild and CancelBuild
 * replace the node, link and segment lists, so a reference taken before a build keeps pointing at
 * the old list.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// Builds the platform graph of the scan area: walkable surface segments on top of the
    /// ground and one-way colliders (wherever a character of the configured size can stand),
    /// nodes along them, and walk links between neighbouring nodes. Jump and fall links are added
    /// by a JumpLinkCalculator. A build between BeginBuild and CommitBuild works on fresh lists;
    /// CommitBuild publishes an immutable search snapshot under a new revision, CancelBuild
    /// restores the last committed graph. Without BeginBuild every generation commits at once.
    /// </summary>
    public class PlatformGraphGenerator : MonoBehaviour
    {
        /// <summary>
        /// Shared by every generator; the Interlocked increment gives each instance its own
        /// identity, which is passed into every snapshot it commits.
        /// </summary>
        private static long nextGraphIdentity;
        /// <summary>
        /// One buffer shared by all generators, cleared at the start of each scan before it is
        /// filled and handed to BuildFromColliders.
        /// </summary>
        private static readonly List<Collider2D> ScanBuffer = new List<Collider2D>();

        [SerializeField] private PlatformGraphConfig config = new PlatformGraphConfig();

        private List<PlatformNodeData> nodes = new List<PlatformNodeData>();
        private List<PlatformLinkData> links = new List<PlatformLinkData>();
        private List<PlatformSurfaceSegment> surfaceSegments = new List<PlatformSurfaceSegment>();
        /// <summary>
        /// These three fields hold the lists that were live when BeginBuild ran, so CancelBuild can
        /// put them back; CommitBuild sets them to null.
        /// </summary>
        private List<PlatformNodeData> committedNodes;
        private List<PlatformLinkData> committedLinks;
        private List<PlatformSurfaceSegment> committedSegments;
        private bool committedGenerated;
        private readonly long graphIdentity = System.Threading.Interlocked.Increment(ref nextGraphIdentity);

        public PlatformGraphConfig Config => config;
        public List<PlatformNodeData> Nodes => nodes;
        public List<PlatformLinkData> Links => links;
        public List<PlatformSurfaceSegment> SurfaceSegments => surfaceSegments;
        public bool IsGenerated { get; private set; }
        public bool IsBuildInProgress { get; private set; }
        public long GraphIdentity => graphIdentity;
        public long GraphRevision { get; private set; }
        public PlatformSearchGraphSnapshot SearchSnapshot { get; private set; }
        public bool HasCommittedSearchSnapshot => SearchSnapshot != null;

        public void BeginBuild()
        {
            // A second BeginBuild first restores the last committed lists, so the lists saved
            // below are committed ones and never half-built ones.
            if (IsBuildInProgress)
                CancelBuild();
            committedNodes = nodes;
            committedLinks = links;
            committedSegments = surfaceSegments;
            committedGenerated = IsGenerated;
            nodes = new List<PlatformNodeData>();
            links = new List<PlatformLinkData>();
            surfaceSegments = new List<PlatformSurfaceSegment>();
            IsGenerated = false;
            IsBuildInProgress = true;
        }

        public void CommitBuild()
        {
            // The revision rises on every commit, including each auto-commit outside a build, so
            // the identity and revision pair tells snapshots apart.
            GraphRevision++;
            SearchSnapshot = new PlatformSearchGraphSnapshot(graphIdentity, GraphRevision, nodes, links, surfaceSegments);
            IsBuildInProgress = false;
            committedNodes = null;
            committedLinks = null;
            committedSegments = null;
        }

        public void CancelBuild()
        {
            if (!IsBuildInProgress)
                return;
            // When the fields are null (cancel with nothing saved), empty lists are used so the
            // node, link and segment lists are never null.
            nodes = committedNodes ?? new List<PlatformNodeData>();
            links = committedLinks ?? new List<PlatformLinkData>();
            surfaceSegments = committedSegments ?? new List<PlatformSurfaceSegment>();
            IsGenerated = committedGenerated;
            IsBuildInProgress = false;
        }

        /// <summary>
        /// Scans this generator's area. Outside a build the result is committed straight away.
        /// </summary>
        public void GeneratePlatformGraph()
        {
            ScanBuffer.Clear();
            // Trigger and disabled colliders are dropped here, so only solid, active platform
            // colliders reach the surface builder.
            Collider2D[] found = Physics2D.OverlapBoxAll(config.ScanCenter, config.ScanSize, 0f, config.AllPlatformLayers);
            for (int i = 0; i < found.Length; i++)
            {
                if (found[i] != null && found[i].enabled && !found[i].isTrigger)
                    ScanBuffer.Add(found[i]);
            }
            BuildFromColliders(ScanBuffer);
        }

        /// <summary>
        /// Builds over the scan area of another graph (the shared graph), with this graph's own
        /// layers and character size.
        /// </summary>
        public void GeneratePlatformGraphFromBase(PlatformGraphGenerator baseGraph)
        {
            if (baseGraph != null && baseGraph != this)
            {
                // This overwrites this generator's own config, so later plain
                // GeneratePlatformGraph calls keep using the base graph's scan area.
                config.ScanCenter = baseGraph.Config.ScanCenter;
                config.ScanSize = baseGraph.Config.ScanSize;
            }
            GeneratePlatformGraph();
        }

        private void BuildFromColliders(List<Collider2D> colliders)
        {
            // Inside a build these are the fresh lists from BeginBuild; outside one the current
            // lists are emptied in place.
            nodes.Clear();
            links.Clear();
            surfaceSegments.Clear();
            var raw = new List<PlatformSurfaceSegment>();
            for (int i = 0; i < colliders.Count; i++)
                AddSurfacesOf(colliders[i], raw);
            // Sorting by height, then left edge, puts runs on one level next to each other in
            // left-to-right order, which the merge below needs.
            raw.Sort((a, b) => a.Y != b.Y ? a.Y.CompareTo(b.Y) : a.MinX.CompareTo(b.MinX));
            // Example: CharacterRadius 0.3 gives SampleStep 0.25 and joinGap 0.375, so runs [0,5]
            // and [5.3,8] at y 2 become [0,8].
            float joinGap = SampleStep * 1.5f;
            PlatformSurfaceSegment current = null;
            foreach (PlatformSurfaceSegment segment in raw)
            {
                if (current != null && Mathf.Abs(segment.Y - current.Y) < 0.02f && segment.IsOneWay == current.IsOneWay &&
                    segment.MinX <= current.MaxX + joinGap)
                {
                    // The merged segment keeps the first run's collider and a placeholder id of 0;
                    // AddSegment assigns the real GroupId.
                    current = new PlatformSurfaceSegment(0, current.Y, current.MinX, Mathf.Max(current.MaxX, segment.MaxX),
                        current.IsOneWay, current.Collider);
                    continue;
                }
                // On the first pass current is null and AddSegment ignores it.
                AddSegment(current);
                current = segment;
            }
            AddSegment(current);
            IsGenerated = true;
            if (!IsBuildInProgress)
                CommitBuild();
        }

        /// <summary>
        /// Sampling step along a surface, kept between 0.05 and 0.25 whatever the character radius.
        /// </summary>
        private float SampleStep => Mathf.Clamp(config.CharacterRadius, 0.05f, 0.25f);

        private void AddSurfacesOf(Collider2D collider, List<PlatformSurfaceSegment> raw)
        {
            Bounds bounds = collider.bounds;
            Vector2 scanMin = config.ScanCenter - config.ScanSize * 0.5f;
            Vector2 scanMax = config.ScanCenter + config.ScanSize * 0.5f;
            // Only the top of the collider's bounding box is used as the walking surface, and it
            // must lie inside the scan box vertically.
            float y = bounds.max.y;
            if (y < scanMin.y || y > scanMax.y)
                return;
            float minX = Mathf.Max(bounds.min.x, scanMin.x);
            float maxX = Mathf.Min(bounds.max.x, scanMax.x);
            if (maxX - minX < 0.01f)
                return;
            // A layer counts as one-way when its bit is set in OneWayPlatformLayer.
            bool oneWay = (config.OneWayPlatformLayer.value & (1 << collider.gameObject.layer)) != 0;
            float step = SampleStep;
            // Example: a clipped width of 2 with step 0.25 gives 8 samples and 9 test points from
            // minX to maxX; at least one sample means both ends are always tested.
            int samples = Mathf.Max(1, Mathf.CeilToInt((maxX - minX) / step));
            float runStart = float.NaN;
            float runEnd = float.NaN;
            for (int i = 0; i <= samples; i++)
            {
                float x = Mathf.Lerp(minX, maxX, i / (float)samples);
                if (HasStandingRoom(x, y, collider))
                {
                    if (float.IsNaN(runStart))
                        runStart = x;
                    runEnd = x;
                    continue;
                }
                // A blocked point ends the open run; AddRun skips the call when no run is open,
                // since runStart is then NaN.
                AddRun(raw, runStart, runEnd, y, oneWay, collider);
                runStart = runEnd = float.NaN;
            }
            AddRun(raw, runStart, runEnd, y, oneWay, collider);
        }

        private static void AddRun(List<PlatformSurfaceSegment> raw, float minX, float maxX, float y, bool oneWay, Collider2D collider)
        {
            // NaN marks that no sample in the run had standing room.
            if (!float.IsNaN(minX))
                raw.Add(new PlatformSurfaceSegment(0, y, minX, maxX, oneWay, collider));
        }

        /// <summary>
        /// True when a body of the configured radius and height fits on top of the surface at x;
        /// one-way platforms never block, the surface's own collider is ignored.
        /// </summary>
        private bool HasStandingRoom(float x, float y, Collider2D own)
        {
            float height = Mathf.Max(0.2f, config.CharacterHeight);
            // Example: radius 0.3 and height 1 give a 0.54 by 0.9 box whose centre sits at y +
            // 0.5, leaving 0.05 clearance above the surface.
            Vector2 size = new Vector2(Mathf.Max(0.05f, config.CharacterRadius * 2f) * 0.9f, height - 0.1f);
            Vector2 center = new Vector2(x, y + 0.05f + size.y * 0.5f);
            Collider2D[] hits = Physics2D.OverlapBoxAll(center, size, 0f, config.GroundLayer | config.ObstacleLayer);
            for (int i = 0; i < hits.Length; i++)
            {
                if (hits[i] != null && hits[i] != own && hits[i].enabled && !hits[i].isTrigger)
                    return false;
            }
            return true;
        }

        private void AddSegment(PlatformSurfaceSegment raw)
        {
            // Segments narrower than MinPlatformWidth are dropped before they get an id, so
            // GroupIds stay equal to list positions.
            if (raw == null || raw.Width < config.MinPlatformWidth)
                return;
            var segment = new PlatformSurfaceSegment(surfaceSegments.Count, raw.Y, raw.MinX, raw.MaxX, raw.IsOneWay, raw.Collider);
            surfaceSegments.Add(segment);
            // The inset is capped at half the width so left never passes right.
            float inset = Mathf.Min(Mathf.Max(0f, config.EdgeInset), segment.Width * 0.5f);
            float left = segment.MinX + inset;
            float right = segment.MaxX - inset;
            // Too short to hold two nodes: a single Surface node in the middle and no walk links.
            if (right - left < 0.05f)
            {
                AddNode(segment, (left + right) * 0.5f, PlatformNodeType.Surface);
                return;
            }
            int firstNode = AddNode(segment, left, PlatformNodeType.EdgeLeft);
            // Example: segment [0,5] with inset 0.3 and spacing 1 gives a span of 4.4 and 5
            // intervals, so 6 nodes at 0.3, 1.18, 2.06, 2.94, 3.82 and 4.7.
            int intervals = Mathf.Max(1, Mathf.CeilToInt((right - left) / config.EffectiveNodeSpacing));
            for (int i = 1; i < intervals; i++)
                AddNode(segment, Mathf.Lerp(left, right, i / (float)intervals), PlatformNodeType.Surface);
            int lastNode = AddNode(segment, right, PlatformNodeType.EdgeRight);
            // Nodes of this segment have consecutive ids, so each neighbour pair gets a walk link
            // each way, costed by horizontal distance.
            for (int id = firstNode; id < lastNode; id++)
            {
                float distance = nodes[id + 1].Position.x - nodes[id].Position.x;
                links.Add(PlatformLinkData.CreateWalk(id, id + 1, distance, 1));
                links.Add(PlatformLinkData.CreateWalk(id + 1, id, distance, -1));
            }
        }

        private int AddNode(PlatformSurfaceSegment segment, float x, PlatformNodeType type)
        {
            // The id is the list index, which AddLink's range check and other code indexing nodes
            // by id rely on.
            int id = nodes.Count;
            nodes.Add(new PlatformNodeData(id, new Vector2(x, segment.Y), segment.GroupId, type, segment.IsOneWay, segment.Collider));
            return id;
        }

        public void AddLink(PlatformLinkData link)
        {
            // The unsigned casts reject negative and too-large ids in one comparison; self-links
            // are rejected too, and ids are checked against the list being built.
            if (link == null || (uint)link.FromNodeId >= (uint)nodes.Count || (uint)link.ToNodeId >= (uint)nodes.Count ||
                link.FromNodeId == link.ToNodeId)
                return;
            links.Add(link);
        }

        /// <summary>
        /// Hands the links added since the last commit to the search (its snapshot keeps the
        /// outgoing-link index); inside a build, CommitBuild does it.
        /// </summary>
        public void BuildAdjacencyList()
        {
            // Commits again even when nothing was added, so each call outside a build raises the
            // revision.
            if (!IsBuildInProgress && IsGenerated)
                CommitBuild();
        }

        public bool TryGetSurfaceSegment(int groupId, out PlatformSurfaceSegment segment)
        {
            // GroupId doubles as the list index; the unsigned cast sends negative ids to the null
            // branch.
            segment = (uint)groupId < (uint)surfaceSegments.Count ? surfaceSegments[groupId] : null;
            return segment != null;
        }

        /// <summary>
        /// The segment under or over the position within the vertical tolerance, the nearest in
        /// height when several qualify.
        /// </summary>
        public bool TryFindSurfaceSegmentAt(Vector2 position, float verticalTolerance, out PlatformSurfaceSegment segment)
        {
            segment = null;
            float best = float.MaxValue;
            for (int i = 0; i < surfaceSegments.Count; i++)
            {
                PlatformSurfaceSegment candidate = surfaceSegments[i];
                float dy = Mathf.Abs(position.y - candidate.Y);
                // Skipping dy >= best keeps the lowest-index segment when two are equally close.
                if (dy > verticalTolerance || dy >= best || !candidate.ContainsX(position.x, 0.05f))
                    continue;
                best = dy;
                segment = candidate;
            }
            return segment != null;
        }

        /// <summary>
        /// GroupId of the segment at a ground contact, preferring the contact's collider; -1 when
        /// none is within the tolerance.
        /// </summary>
        public int FindSurfaceGroupAt(Vector2 point, Collider2D collider, float tolerance)
        {
            int fallback = -1;
            float best = float.MaxValue;
            for (int i = 0; i < surfaceSegments.Count; i++)
            {
                PlatformSurfaceSegment candidate = surfaceSegments[i];
                float dy = Mathf.Abs(point.y - candidate.Y);
                if (dy > tolerance || !candidate.ContainsX(point.x, tolerance))
                    continue;
                // A segment on the contact's own collider wins at once, even if another segment is
                // nearer in height.
                if (collider != null && candidate.Collider == collider)
                    return candidate.GroupId;
                if (dy < best)
                {
                    best = dy;
                    fallback = candidate.GroupId;
                }
            }
            return fallback;
        }

        /// <summary>
        /// Node ids of one segment, left to right.
        /// </summary>
        internal List<int> GetSegmentNodeIds(int groupId)
        {
            var result = new List<int>();
            // A linear scan over all nodes; callers on hot paths pay for every node.
            for (int i = 0; i < nodes.Count; i++)
            {
                if (nodes[i].SurfaceGroupId == groupId)
                    result.Add(i);
            }
            // Nodes of one segment are already added left to right, so this sort keeps that order
            // and also orders any other nodes that share the GroupId.
            result.Sort((a, b) => nodes[a].Position.x.CompareTo(nodes[b].Position.x));
            return result;
        }
    }
}
