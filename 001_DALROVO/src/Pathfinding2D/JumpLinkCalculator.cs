using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;

namespace TelnoLio.Pathfinding2D
{
    /// <summary>
    /// Adds the links that leave the ground to the PlatformGraphGenerator on the same object:
    /// falls off a surface's ends, drops through one-way platforms, and ballistic jumps between
    /// surfaces whose arc is free of ground and obstacle colliders and stays within the
    /// configured height, reach and air speed.
    /// </summary>
    public class JumpLinkCalculator : MonoBehaviour
    {
        [SerializeField] private JumpLinkConfig config = new JumpLinkConfig();

        public JumpLinkConfig Config => config;

        public void GenerateJumpLinks()
        {
            using (IEnumerator<int> steps = GenerateJumpLinksIncrementally(double.PositiveInfinity))
            {
                while (steps.MoveNext())
                {
                }
            }
        }

        /// <summary>
        /// Works through the source surfaces and yields (the number of links added so far) each
        /// time a step has used up its time budget in milliseconds. Outside a graph build the
        /// result is committed when the enumeration ends.
        /// </summary>
        public IEnumerator<int> GenerateJumpLinksIncrementally(double budgetMilliseconds)
        {
            PlatformGraphGenerator graph = GetComponent<PlatformGraphGenerator>();
            if (graph == null || !graph.IsGenerated)
                yield break;
            int added = 0;
            long stepStart = Stopwatch.GetTimestamp();
            List<PlatformSurfaceSegment> segments = graph.SurfaceSegments;
            var nodesBySegment = new List<int>[segments.Count];
            for (int i = 0; i < segments.Count; i++)
                nodesBySegment[i] = graph.GetSegmentNodeIds(segments[i].GroupId);
            for (int s = 0; s < segments.Count; s++)
            {
                PlatformSurfaceSegment source = segments[s];
                List<int> sourceNodes = nodesBySegment[s];
                if (sourceNodes.Count == 0)
                    continue;
                added += AddEdgeFall(graph, source, sourceNodes[0], -1, nodesBySegment);
                added += AddEdgeFall(graph, source, sourceNodes[sourceNodes.Count - 1], 1, nodesBySegment);
                if (source.IsOneWay)
                    added += AddDropThroughs(graph, source, sourceNodes, nodesBySegment);
                for (int t = 0; t < segments.Count; t++)
                {
                    if (t != s && nodesBySegment[t].Count > 0)
                        added += AddBestJump(graph, source, sourceNodes, segments[t], nodesBySegment[t]);
                }
                double elapsed = (Stopwatch.GetTimestamp() - stepStart) * 1000d / Stopwatch.Frequency;
                if (elapsed >= budgetMilliseconds)
                {
                    yield return added;
                    stepStart = Stopwatch.GetTimestamp();
                }
            }
            graph.BuildAdjacencyList();
        }

        private float Clearance(PlatformGraphGenerator graph) =>
            Mathf.Max(graph.Config.CharacterRadius, config.TrajectoryCheckRadius) + 0.05f;

        private LayerMask SolidMask(PlatformGraphGenerator graph) => graph.Config.GroundLayer | graph.Config.ObstacleLayer;

        /// <summary>
        /// Walking off one end of a surface: the landing is the first surface below the point
        /// just past the end, or the nearest part of a lower surface within the fall's sideways
        /// reach on that side.
        /// </summary>
        private int AddEdgeFall(PlatformGraphGenerator graph, PlatformSurfaceSegment source, int edgeNodeId, int direction,
            List<int>[] nodesBySegment)
        {
            float edgeX = direction > 0 ? source.MaxX : source.MinX;
            float exitX = edgeX + direction * Clearance(graph);
            PlatformSurfaceSegment best = null;
            float bestX = 0f;
            foreach (PlatformSurfaceSegment target in graph.SurfaceSegments)
            {
                float drop = source.Y - target.Y;
                if (target == source || drop <= 0.1f || drop > config.MaxFallHeight)
                    continue;
                float landingX = Mathf.Clamp(exitX, target.MinX, target.MaxX);
                if ((landingX - edgeX) * direction < 0f || Mathf.Abs(landingX - edgeX) > config.MaxFallHorizontalDistance)
                    continue;
                if (best == null || target.Y > best.Y)
                {
                    best = target;
                    bestX = landingX;
                }
            }
            if (best == null || IsCaughtBetween(graph, source, best, bestX))
                return 0;
            Vector2 from = new Vector2(exitX, source.Y + 0.1f);
            Vector2 to = new Vector2(bestX, best.Y + 0.05f);
            if (!JumpMovementHandler.ValidateTrajectory(new[] { new Vector2(edgeX, source.Y + 0.05f), from, to },
                    SolidMask(graph), Mathf.Max(0.01f, config.TrajectoryCheckRadius), source.Collider, best.Collider,
                    graph.Config.CharacterHeight))
                return 0;
            int landing = NearestNode(graph, nodesBySegment[best.GroupId], bestX);
            float distance = Mathf.Abs(graph.Nodes[landing].Position.x - graph.Nodes[edgeNodeId].Position.x) + (source.Y - best.Y) * 0.5f;
            graph.AddLink(PlatformLinkData.CreateFall(edgeNodeId, landing, distance, direction, false));
            return 1;
        }

        /// <summary>
        /// Dropping through a one-way surface: every node links to the first surface straight
        /// below it within the fall height.
        /// </summary>
        private int AddDropThroughs(PlatformGraphGenerator graph, PlatformSurfaceSegment source, List<int> sourceNodes,
            List<int>[] nodesBySegment)
        {
            int added = 0;
            int lastTarget = -1;
            foreach (int nodeId in sourceNodes)
            {
                float x = graph.Nodes[nodeId].Position.x;
                PlatformSurfaceSegment below = null;
                foreach (PlatformSurfaceSegment target in graph.SurfaceSegments)
                {
                    float drop = source.Y - target.Y;
                    if (drop > 0.1f && drop <= config.MaxFallHeight && target.ContainsX(x, 0f) && (below == null || target.Y > below.Y))
                        below = target;
                }
                if (below == null)
                    continue;
                int landing = NearestNode(graph, nodesBySegment[below.GroupId], x);
                // Neighbouring nodes over the same landing add one link, from the first of them.
                if (landing == lastTarget)
                    continue;
                lastTarget = landing;
                float distance = Mathf.Abs(graph.Nodes[landing].Position.x - x) + (source.Y - below.Y) * 0.5f;
                graph.AddLink(PlatformLinkData.CreateFall(nodeId, landing, distance, 0, true));
                added++;
            }
            return added;
        }

        /// <summary>
        /// The cheapest valid jump from the source surface to the target surface among the
        /// surfaces' ends and the nodes facing the other surface's ends.
        /// </summary>
        private int AddBestJump(PlatformGraphGenerator graph, PlatformSurfaceSegment source, List<int> sourceNodes,
            PlatformSurfaceSegment target, List<int> targetNodes)
        {
            float rise = target.Y - source.Y;
            float maxHeight = EffectiveMaxJumpHeight();
            if (rise > maxHeight || -rise > config.MaxFallHeight)
                return 0;
            float gap = Mathf.Max(0f, Mathf.Max(target.MinX - source.MaxX, source.MinX - target.MaxX));
            if (gap > config.MaxHorizontalDistance)
                return 0;

            var takeoffs = new HashSet<int> { sourceNodes[0], sourceNodes[sourceNodes.Count - 1],
                NearestNode(graph, sourceNodes, target.MinX), NearestNode(graph, sourceNodes, target.MaxX) };
            float velocityCap = EffectiveMaxJumpVelocity(maxHeight);
            LayerMask mask = SolidMask(graph);
            JumpCalculationResult best = JumpCalculationResult.Unreachable;
            int bestFrom = -1, bestTo = -1;
            float bestCost = float.MaxValue;
            foreach (int fromId in takeoffs)
            {
                Vector2 from = graph.Nodes[fromId].Position;
                var landings = new HashSet<int> { targetNodes[0], targetNodes[targetNodes.Count - 1], NearestNode(graph, targetNodes, from.x) };
                foreach (int toId in landings)
                {
                    Vector2 to = graph.Nodes[toId].Position;
                    float dx = Mathf.Abs(to.x - from.x);
                    if (dx > config.MaxHorizontalDistance || Vector2.Distance(from, to) < config.MinLinkDistance)
                        continue;
                    // Landing lower and still over the source surface is a drop, not a jump: the
                    // arc would come down on the source again.
                    if (rise < -0.1f && source.ContainsX(to.x, Clearance(graph)))
                        continue;
                    JumpCalculationResult result = JumpMovementHandler.CalculateJump(from, to, velocityCap,
                        config.GravityScale, config.Overshoot, config.MaxAirHorizontalSpeed);
                    if (!result.IsReachable)
                        continue;
                    float cost = result.FlightTime + dx;
                    if (cost >= bestCost || !IsArcClear(result.Trajectory, source, target) ||
                        !JumpMovementHandler.ValidateTrajectory(result.Trajectory, mask, Mathf.Max(0.01f, config.TrajectoryCheckRadius),
                            source.Collider, target.Collider, graph.Config.CharacterHeight))
                        continue;
                    best = result;
                    bestCost = cost;
                    bestFrom = fromId;
                    bestTo = toId;
                }
            }
            if (bestFrom < 0)
                return 0;
            graph.AddLink(PlatformLinkData.CreateJump(bestFrom, bestTo, best.VelocityY, best.VelocityX, best.FlightTime, best.Trajectory));
            return 1;
        }

        /// <summary>
        /// The two surfaces' own colliders are ignored by the sweep, so the arc is checked here
        /// not to pass through a solid source or target body before it lands.
        /// </summary>
        private static bool IsArcClear(Vector2[] trajectory, PlatformSurfaceSegment source, PlatformSurfaceSegment target)
        {
            for (int i = 1; i < trajectory.Length - 1; i++)
            {
                Vector2 point = trajectory[i];
                if (!target.IsOneWay && target.Collider != null && point.y < target.Y - 0.05f && target.Collider.OverlapPoint(point))
                    return false;
                if (!source.IsOneWay && source.Collider != null && point.y < source.Y - 0.05f && source.Collider.OverlapPoint(point))
                    return false;
            }
            return true;
        }

        private bool IsCaughtBetween(PlatformGraphGenerator graph, PlatformSurfaceSegment source, PlatformSurfaceSegment target, float x)
        {
            foreach (PlatformSurfaceSegment other in graph.SurfaceSegments)
            {
                if (other != source && other != target && other.Y < source.Y - 0.1f && other.Y > target.Y + 0.1f && other.ContainsX(x, 0f))
                    return true;
            }
            return false;
        }

        private static int NearestNode(PlatformGraphGenerator graph, List<int> nodeIds, float x)
        {
            int best = nodeIds[0];
            for (int i = 1; i < nodeIds.Count; i++)
            {
                if (Mathf.Abs(graph.Nodes[nodeIds[i]].Position.x - x) < Mathf.Abs(graph.Nodes[best].Position.x - x))
                    best = nodeIds[i];
            }
            return best;
        }

        /// <summary>
        /// With air jumps (and no single smart jump) the reachable height is the ground arc plus
        /// one arc per air jump, never below MaxJumpHeight; otherwise MaxJumpHeight.
        /// </summary>
        private float EffectiveMaxJumpHeight()
        {
            if (config.UseSingleSmartJump || config.AirJumpCount <= 0)
                return Mathf.Max(0f, config.MaxJumpHeight);
            float gravity = config.Gravity;
            float airVelocity = config.AirJumpVelocity > 0f ? config.AirJumpVelocity : config.MaxJumpVelocity;
            float chain = (config.MaxJumpVelocity * config.MaxJumpVelocity + config.AirJumpCount * airVelocity * airVelocity) / (2f * gravity);
            return Mathf.Max(config.MaxJumpHeight, chain);
        }

        private float EffectiveMaxJumpVelocity(float maxHeight)
        {
            float byHeight = Mathf.Sqrt(2f * config.Gravity * Mathf.Max(0f, maxHeight));
            return config.AirJumpCount > 0 && !config.UseSingleSmartJump ? byHeight : Mathf.Min(byHeight, config.MaxJumpVelocity);
        }
    }
}
