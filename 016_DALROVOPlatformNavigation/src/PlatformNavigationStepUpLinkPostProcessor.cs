/*
 * Adds extra jump and wall-traversal links to an already generated platform graph, for upward
 * moves between surface segments. AddPlayerStepUpLinks is the single entry point. It runs an edge
 * step-up pass over edge nodes, then pair-wise passes over surface segments for overlapping rises,
 * long upward gaps and, when enabled, wall climbs. Each pass picks a source node and a landing
 * node, checks the geometry with 2D raycasts and box overlaps against the ground and obstacle
 * layers, and appends a link to the graph. All passes share the graph's link list, so a jump added
 * earlier stops a duplicate later, and the adjacency list is rebuilt once at the end.
 */
using UnityEngine;
using TelnoLio.Pathfinding2D;

namespace DALROVO.PlatformNavigation
{
    /// <summary>
    /// Holds no state: every helper takes the graph and calculator as arguments, and all results
    /// are written into the graph through AddLink.
    /// </summary>
    public static class PlatformNavigationStepUpLinkPostProcessor
    {
        /// <summary>
        /// Standard gravity in units per second squared. Every gravity value here is this times the
        /// config's GravityScale, with the scale floored at 0.01, so the arc formulas never divide
        /// by zero.
        /// </summary>
        private const float DefaultGravity = 9.81F;
        /// <summary>
        /// Every pass ignores rises of this height or less; a target must be strictly more than 0.5
        /// above the source to be linked.
        /// </summary>
        private const float MinRise = 0.5F;

        /// <summary>
        /// Returns the number of links added. Returns 0 without touching the graph when an argument
        /// is null, the graph is not generated, or its node or segment list is null.
        /// wallJumpAdditionalHeight is added on top of the effective jump height to give the
        /// wall-climb ceiling. physicsMaxHorizontalDistance enables the long-gap pass only when it
        /// exceeds the config's MaxHorizontalDistance.
        /// </summary>
        public static int AddPlayerStepUpLinks(
            PlatformGraphGenerator graph,
            JumpLinkCalculator calculator,
            float wallJumpAdditionalHeight = 0f,
            float physicsMaxHorizontalDistance = 0f)
        {
            if (graph == null || calculator == null || !graph.IsGenerated || graph.Nodes == null || graph.SurfaceSegments == null)
            {
                return 0;
            }

            int addedLinks = 0;
            JumpLinkConfig config = calculator.Config;
            // Computed once and shared by all passes. With air jumps this is the full chain peak,
            // not the height of the single ground jump.
            float effectiveJumpHeight = GetEffectiveMaxJumpHeight(config);

            // Edge pass: a node is used as a take-off point only if it lies on a known segment and
            // its EdgeLeft or EdgeRight type sits within tolerance of that segment's real end.
            for (int i = 0; i < graph.Nodes.Count; i++)
            {
                PlatformNodeData node = graph.Nodes[i];
                if (node.SurfaceGroupId < 0
                    || !graph.TryGetSurfaceSegment(node.SurfaceGroupId, out PlatformSurfaceSegment segment)
                    || !IsPhysicalEdgeNode(graph, node, segment))
                {
                    continue;
                }

                addedLinks += TryAddAdjacentStepUpLinks(graph, calculator, node, segment, effectiveJumpHeight);
            }

            // The passes run in this order and all read the same link list, so a node pair that
            // already got a Jump link in an earlier pass is skipped later through HasJumpLink.
            addedLinks += TryAddOverlappingRiseLinks(graph, calculator, effectiveJumpHeight);
            addedLinks += TryAddExtendedUpwardGapLinks(graph, calculator, effectiveJumpHeight, physicsMaxHorizontalDistance);

            // Wall links are tried only when traversal is enabled and there is extra height. The
            // ceiling is normal reach plus that extra; for example, 4 + 2 = 6.
            if (config.EnableWallTraversal && wallJumpAdditionalHeight > 0f)
            {
                addedLinks += TryAddWallTraversalLinks(graph, calculator, effectiveJumpHeight, effectiveJumpHeight + wallJumpAdditionalHeight);
            }

            // Adjacency is rebuilt once after all passes rather than after each link, and not at
            // all when nothing was added.
            if (addedLinks > 0)
            {
                graph.BuildAdjacencyList();
            }

            return addedLinks;
        }

        /// <summary>
        /// Handles upward jumps across a horizontal gap that is wider than the chain's
        /// MaxHorizontalDistance but within the physics limit. Example: a chain limit of 4 and a
        /// physics limit of 6 accept a measured gap of 5 but skip 4.02 and 6.1, because the 0.05
        /// margin applies at both ends.
        /// </summary>
        private static int TryAddExtendedUpwardGapLinks(
            PlatformGraphGenerator graph,
            JumpLinkCalculator calculator,
            float effectiveJumpHeight,
            float physicsMaxHorizontalDistance)
        {
            float chainMaxHorizontalDistance = calculator.Config.MaxHorizontalDistance;
            // When the physics limit is zero or not more than 0.05 above the chain limit, there is
            // no extra range to cover.
            if (physicsMaxHorizontalDistance <= chainMaxHorizontalDistance + 0.05f)
            {
                return 0;
            }

            int addedLinks = 0;
            float horizontalClearance = GetHorizontalClearance(graph, calculator);

            for (int sourceIndex = 0; sourceIndex < graph.SurfaceSegments.Count; sourceIndex++)
            {
                PlatformSurfaceSegment source = graph.SurfaceSegments[sourceIndex];
                if (source == null)
                {
                    continue;
                }

                for (int targetIndex = 0; targetIndex < graph.SurfaceSegments.Count; targetIndex++)
                {
                    PlatformSurfaceSegment target = graph.SurfaceSegments[targetIndex];
                    if (target == null || target.GroupId == source.GroupId)
                    {
                        continue;
                    }

                    float riseHeight = target.Y - source.Y;
                    // This is the same rise window as the step-up passes: more than MinRise and at
                    // most the effective jump height.
                    if (riseHeight <= MinRise || riseHeight > effectiveJumpHeight)
                    {
                        continue;
                    }

                    // The segments must be fully separated horizontally. facingDirection is +1
                    // when the target lies right of the source and -1 when it lies left;
                    // overlapping pairs are skipped here.
                    int facingDirection;
                    if (source.MaxX < target.MinX)
                    {
                        facingDirection = 1;
                    }
                    else if (source.MinX > target.MaxX)
                    {
                        facingDirection = -1;
                    }
                    else
                    {
                        continue;
                    }

                    // The landing is sought one clearance inside the target's near end, so the
                    // character's full width lands on the target.
                    float landingXSeek = facingDirection > 0
                        ? target.MinX + horizontalClearance
                        : target.MaxX - horizontalClearance;

                    if (!TryFindPhysicalEdgeNode(graph, source, facingDirection, out PlatformNodeData fromNode)
                        || !TryFindLandingNode(graph, target, landingXSeek, out PlatformNodeData toNode))
                    {
                        continue;
                    }

                    // The gap is measured between the chosen nodes, not the segment ends, so the
                    // window check below uses the real take-off and landing positions.
                    float horizontalGap = Mathf.Abs(toNode.Position.x - fromNode.Position.x);
                    if (horizontalGap <= chainMaxHorizontalDistance + 0.05f
                        || horizontalGap > physicsMaxHorizontalDistance + 0.05f)
                    {
                        continue;
                    }

                    // allowFullHeightRetry lets an upward jump that fails with the configured
                    // overshoot be tried again with the overshoot of the full arc.
                    if (TryAddJumpLink(graph, calculator, fromNode, toNode, allowFullHeightRetry: true))
                    {
                        addedLinks++;
                    }
                }
            }

            return addedLinks;
        }

        /// <summary>
        /// Tries wall-traversal links between every ordered pair of distinct segments whose rise
        /// lies in (MinRise, maxWallTraversalHeight]. Sources must be solid, non-one-way segments.
        /// The adjacent-wall variant runs for any rise in that range. The other variants run only
        /// for rises more than 0.05 above normal jump height. Each variant is tried for both
        /// directions, +1 and -1.
        /// </summary>
        private static int TryAddWallTraversalLinks(
            PlatformGraphGenerator graph,
            JumpLinkCalculator calculator,
            float normalJumpHeight,
            float maxWallTraversalHeight)
        {
            int addedLinks = 0;
            // This is how close two segment ends must be to count as sharing one wall, at least
            // 0.2; for example, EdgeInset 0.2 gives 0.25.
            float edgeTolerance = Mathf.Max(graph.Config.EdgeInset + 0.05F, 0.2F);
            float horizontalClearance = GetHorizontalClearance(graph, calculator);

            for (int sourceIndex = 0; sourceIndex < graph.SurfaceSegments.Count; sourceIndex++)
            {
                PlatformSurfaceSegment source = graph.SurfaceSegments[sourceIndex];
                if (source == null || source.IsOneWay)
                {
                    continue;
                }

                for (int targetIndex = 0; targetIndex < graph.SurfaceSegments.Count; targetIndex++)
                {
                    PlatformSurfaceSegment target = graph.SurfaceSegments[targetIndex];
                    if (target == null || target.GroupId == source.GroupId)
                    {
                        continue;
                    }

                    float riseHeight = target.Y - source.Y;
                    if (riseHeight <= MinRise || riseHeight > maxWallTraversalHeight)
                    {
                        continue;
                    }

                    // Only rises more than 0.05 beyond a normal jump use these four variants.
                    if (riseHeight > normalJumpHeight + 0.05F)
                    {
                        addedLinks += TryAddWallTraversalAtFacingEdge(graph, calculator, source, target, facingDirection: 1, edgeTolerance, horizontalClearance);
                        addedLinks += TryAddWallTraversalAtFacingEdge(graph, calculator, source, target, facingDirection: -1, edgeTolerance, horizontalClearance);
                        addedLinks += TryAddOverlappingSolidWallTraversal(graph, calculator, source, target, facingDirection: 1, normalJumpHeight, maxWallTraversalHeight, horizontalClearance);
                        addedLinks += TryAddOverlappingSolidWallTraversal(graph, calculator, source, target, facingDirection: -1, normalJumpHeight, maxWallTraversalHeight, horizontalClearance);
                    }

                    // Authored solid platforms can be side by side with a practical
                    // wall spacing narrower than the normal jump landing clearance.
                    // Accept a lower wall contact immediately beside the facing edge,
                    // but keep ground step-ups beyond normal jump height disabled.
                    addedLinks += TryAddAdjacentWallTraversalAtFacingEdge(graph, calculator, source, target, facingDirection: 1, edgeTolerance, horizontalClearance);
                    addedLinks += TryAddAdjacentWallTraversalAtFacingEdge(graph, calculator, source, target, facingDirection: -1, edgeTolerance, horizontalClearance);
                }
            }

            return addedLinks;
        }

        /// <summary>
        /// Links a solid source to a solid target whose near end forms a wall above the source; for
        /// facing +1 the wall is the target's MinX. Example with the wall at 10 and clearance 0.55:
        /// take-off is sought near 9.45 and landing near 10.55, and 9.45 must lie at least 0.55
        /// inside both ends of the source. Then a climbable wall face must be reachable by a normal
        /// jump, the approach column beside the wall must be free, and no Jump link may already
        /// join the two nodes.
        /// </summary>
        private static int TryAddOverlappingSolidWallTraversal(
            PlatformGraphGenerator graph,
            JumpLinkCalculator calculator,
            PlatformSurfaceSegment fromSegment,
            PlatformSurfaceSegment toSegment,
            int facingDirection,
            float normalJumpHeight,
            float maxWallTraversalHeight,
            float landingClearance)
        {
            if (toSegment.IsOneWay || facingDirection == 0)
            {
                return 0;
            }

            float wallX = facingDirection > 0 ? toSegment.MinX : toSegment.MaxX;
            float sourceX = wallX - facingDirection * landingClearance;
            float landingX = wallX + facingDirection * landingClearance;
            if (sourceX < fromSegment.MinX + landingClearance
                || sourceX > fromSegment.MaxX - landingClearance)
            {
                return 0;
            }

            // This is the extra height the wall climb may add beyond a normal jump. It sets how
            // low on the wall the contact may start.
            float wallJumpAdditionalHeight = Mathf.Max(0f, maxWallTraversalHeight - normalJumpHeight);
            if (!HasReachableClimbableWall(
                    graph,
                    fromSegment.Y,
                    toSegment.Y,
                    wallX,
                    facingDirection,
                    normalJumpHeight,
                    wallJumpAdditionalHeight))
            {
                return 0;
            }

            if (!HasWallTraversalApproachClearance(
                    graph,
                    fromSegment.Y,
                    toSegment.Y,
                    wallX,
                    facingDirection,
                    landingClearance))
            {
                return 0;
            }

            if (!TryFindSourceNode(graph, fromSegment, sourceX, out PlatformNodeData from)
                || !TryFindLandingNode(graph, toSegment, landingX, out PlatformNodeData to)
                || HasJumpLink(graph, from.NodeId, to.NodeId))
            {
                return 0;
            }

            return AddWallTraversalLink(graph, calculator, from, to, facingDirection, wallX);
        }

        /// <summary>
        /// Checks whether the character can reach the wall at some height inside a band. The band
        /// runs from the lowest point from which the extra wall height still reaches the target up
        /// to the highest point a normal jump reaches. Example: sourceY 0, targetY 6, jump 4 and
        /// extra 3 give the band 3 to 4. With CharacterRadius 0.5 the step is 0.25, so the five
        /// heights 3, 3.25 ... 4 are tested, and the first one with continuous wall up to targetY
        /// succeeds.
        /// </summary>
        private static bool HasReachableClimbableWall(
            PlatformGraphGenerator graph,
            float sourceY,
            float targetY,
            float wallX,
            int facingDirection,
            float normalJumpHeight,
            float wallJumpAdditionalHeight)
        {
            float lowestReachableY = Mathf.Max(sourceY + 0.1f, targetY - wallJumpAdditionalHeight);
            float highestSourceY = Mathf.Min(sourceY + normalJumpHeight, targetY - 0.1f);
            // An empty band means a normal jump cannot get high enough for the extra wall height
            // to finish the climb.
            if (highestSourceY < lowestReachableY)
            {
                return false;
            }

            float stepSize = Mathf.Max(0.25f, graph.Config.CharacterRadius * 0.5f);
            int sampleCount = Mathf.Max(2, Mathf.CeilToInt((highestSourceY - lowestReachableY) / stepSize) + 1);
            for (int i = 0; i < sampleCount; i++)
            {
                float normalized = sampleCount == 1 ? 0f : i / (sampleCount - 1F);
                float setupY = Mathf.Lerp(lowestReachableY, highestSourceY, normalized);
                if (HasContinuousWallOnApproachSide(graph, setupY, targetY, wallX, facingDirection))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Sweeps a character-sized box up the column beside the wall on the approach side, from
        /// just above the source to just above the target. It fails if any ground or obstacle
        /// collider in the box is not the wall itself. The column sits at least radius plus 0.05
        /// from the wall, or the given clearance if larger. Example: sourceY 0, targetY 3 and
        /// CharacterHeight 2 give a step of 0.5 and 7 boxes.
        /// </summary>
        private static bool HasWallTraversalApproachClearance(
            PlatformGraphGenerator graph,
            float sourceY,
            float targetY,
            float wallX,
            int facingDirection,
            float wallClearance)
        {
            if (targetY <= sourceY || facingDirection == 0)
            {
                return false;
            }

            // The radius is floored at 0.05 and the height is at least the diameter, so the box
            // always has a positive size.
            float characterRadius = Mathf.Max(0.05f, graph.Config.CharacterRadius);
            float characterHeight = Mathf.Max(characterRadius * 2F, graph.Config.CharacterHeight);
            float approachX = wallX - facingDirection * Mathf.Max(characterRadius + 0.05f, wallClearance);
            float startY = sourceY + 0.05f;
            float endY = targetY + 0.05f;
            float sampleStep = Mathf.Max(0.25f, characterHeight * 0.25f);
            int sampleCount = Mathf.Max(2, Mathf.CeilToInt((endY - startY) / sampleStep) + 1);
            Vector2 size = new Vector2(characterRadius * 2F, characterHeight);
            LayerMask mask = graph.Config.GroundLayer | graph.Config.ObstacleLayer;
            for (int i = 0; i < sampleCount; i++)
            {
                float normalized = sampleCount == 1 ? 0f : i / (sampleCount - 1F);
                float centreY = Mathf.Lerp(startY, endY, normalized);
                // centreY is the bottom of the box; the centre is raised by half the height so the
                // box stands on that level.
                Vector2 centre = new Vector2(approachX, centreY + characterHeight * 0.5F);
                Collider2D[] hits = Physics2D.OverlapBoxAll(centre, size, 0F, mask);
                for (int hitIndex = 0; hitIndex < hits.Length; hitIndex++)
                {
                    Collider2D collider = hits[hitIndex];
                    // Colliders whose approach-side edge lines up with wallX are the wall being
                    // climbed and may touch the box.
                    if (collider != null && !IsWallBoundaryCollider(collider, wallX, facingDirection))
                    {
                        return false;
                    }
                }
            }

            return true;
        }

        /// <summary>
        /// Treats a collider as the wall when its edge on the approach side is within tolerance of
        /// wallX: its left bound for facing +1, its right bound for -1. The tolerance is 0.1, or
        /// the physics contact offset plus 0.01 if that is larger.
        /// </summary>
        private static bool IsWallBoundaryCollider(Collider2D collider, float wallX, int facingDirection)
        {
            if (collider == null || facingDirection == 0)
            {
                return false;
            }

            Bounds bounds = collider.bounds;
            float tolerance = Mathf.Max(0.1F, Physics2D.defaultContactOffset + 0.01F);
            if (facingDirection > 0)
            {
                return Mathf.Abs(bounds.min.x - wallX) <= tolerance;
            }

            return Mathf.Abs(bounds.max.x - wallX) <= tolerance;
        }

        /// <summary>
        /// Casts horizontal rays toward the wall from a point just on the approach side, at heights
        /// spread between contactY and targetY. Every ray must hit a face near wallX that points
        /// back toward the approach side. Example: a wall height of 3 with CharacterHeight 2 gives
        /// max(2, ceil(3/1)) = 3 rays, at 1/6, 3/6 and 5/6 of the span.
        /// </summary>
        private static bool HasContinuousWallOnApproachSide(
            PlatformGraphGenerator graph,
            float contactY,
            float targetY,
            float wallX,
            int facingDirection)
        {
            float wallHeight = targetY - contactY;
            if (wallHeight <= 0f || facingDirection == 0)
            {
                return false;
            }

            float sampleInset = Mathf.Max(0.15f, graph.Config.CharacterRadius * 0.5f);
            int sampleCount = Mathf.Max(2, Mathf.CeilToInt(wallHeight / Mathf.Max(0.5f, graph.Config.CharacterHeight * 0.5f)));
            LayerMask mask = graph.Config.GroundLayer | graph.Config.ObstacleLayer;
            Vector2 rayDirection = facingDirection > 0 ? Vector2.right : Vector2.left;
            for (int i = 0; i < sampleCount; i++)
            {
                // Using (i + 0.5) / count samples the middle of each slice, so together with the
                // 0.05 inset no ray sits exactly at either level.
                float normalized = (i + 0.5f) / sampleCount;
                float rayY = Mathf.Lerp(contactY + 0.05f, targetY - 0.05f, normalized);
                float approachSideX = wallX - facingDirection * sampleInset;
                RaycastHit2D hit = Physics2D.Raycast(
                    new Vector2(approachSideX, rayY),
                    rayDirection,
                    sampleInset * 2f,
                    mask);
                // A hit at fraction 0, at the ray origin, is rejected. So is a hit farther than
                // the inset plus 0.05 from wallX, and a face whose normal does not point at least
                // halfway back along the ray.
                if (!hit
                    || hit.fraction <= 0f
                    || Mathf.Abs(hit.point.x - wallX) > sampleInset + 0.05f
                    || hit.normal.x * facingDirection > -0.5f)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Links a solid source up to a one-way target whose end on the facing side lines up with
        /// the source's end. The character climbs a wall that faces outward below the shared edge
        /// and lands back inward on the target. Example for facing +1: a source MaxX of 5 and a
        /// target MaxX of 5.1 are within tolerance, so the wall sits at 5.05 and the landing is
        /// sought at 5.1 minus the clearance.
        /// </summary>
        private static int TryAddWallTraversalAtFacingEdge(
            PlatformGraphGenerator graph,
            JumpLinkCalculator calculator,
            PlatformSurfaceSegment fromSegment,
            PlatformSurfaceSegment toSegment,
            int facingDirection,
            float edgeTolerance,
            float landingClearance)
        {
            // Only one-way targets are handled here; the other variants handle solid targets.
            if (!toSegment.IsOneWay)
            {
                return 0;
            }

            float sourceFacingX = facingDirection > 0 ? fromSegment.MaxX : fromSegment.MinX;
            float targetFacingX = facingDirection > 0 ? toSegment.MaxX : toSegment.MinX;
            if (Mathf.Abs(targetFacingX - sourceFacingX) > edgeTolerance)
            {
                return 0;
            }

            float wallX = (sourceFacingX + targetFacingX) * 0.5F;
            // The climb side is outside the facing edge, so the rays start beyond the edge and
            // cast back toward the wall.
            if (!HasContinuousClimbableWall(graph, fromSegment.Y, toSegment.Y, wallX, facingDirection)
                || !TryFindPhysicalEdgeNode(graph, fromSegment, facingDirection, out PlatformNodeData from))
            {
                return 0;
            }

            // The landing is sought one clearance back from the target's facing end, over the
            // source side.
            float landingX = targetFacingX - facingDirection * landingClearance;
            if (!TryFindLandingNode(graph, toSegment, landingX, out PlatformNodeData to)
                || HasJumpLink(graph, from.NodeId, to.NodeId))
            {
                return 0;
            }

            return AddWallTraversalLink(graph, calculator, from, to, facingDirection, wallX);
        }

        /// <summary>
        /// Links a source to a target that starts right beside the source's facing end, such as two
        /// solid blocks side by side. For facing +1, the source's MaxX and the target's MinX must
        /// lie within edgeTolerance, and the wall is their midpoint. Passing -facingDirection to
        /// the wall check puts the climb side over the source, so the check tests the target's face
        /// that points back at the source.
        /// </summary>
        private static int TryAddAdjacentWallTraversalAtFacingEdge(
            PlatformGraphGenerator graph,
            JumpLinkCalculator calculator,
            PlatformSurfaceSegment fromSegment,
            PlatformSurfaceSegment toSegment,
            int facingDirection,
            float edgeTolerance,
            float landingClearance)
        {
            float sourceFacingX = facingDirection > 0 ? fromSegment.MaxX : fromSegment.MinX;
            float targetEntryX = facingDirection > 0 ? toSegment.MinX : toSegment.MaxX;
            if (Mathf.Abs(targetEntryX - sourceFacingX) > edgeTolerance)
            {
                return 0;
            }

            float wallX = (sourceFacingX + targetEntryX) * 0.5F;
            if (!HasContinuousClimbableWall(graph, fromSegment.Y, toSegment.Y, wallX, -facingDirection))
            {
                return 0;
            }

            float sourceX = wallX - facingDirection * landingClearance;
            // The take-off column must have no other segment between the two levels, and the
            // approach column must be clear. The take-off node is the source's physical edge node,
            // not the node nearest sourceX.
            if (!IsFirstSurfaceAboveAtX(graph, fromSegment, toSegment, sourceX, edgeTolerance)
                || !HasWallTraversalApproachClearance(
                    graph,
                    fromSegment.Y,
                    toSegment.Y,
                    wallX,
                    facingDirection,
                    landingClearance)
                || !TryFindPhysicalEdgeNode(graph, fromSegment, facingDirection, out PlatformNodeData from))
            {
                return 0;
            }

            // The landing is sought one clearance past the target's entry end, inside the target.
            float landingX = targetEntryX + facingDirection * landingClearance;
            if (!TryFindLandingNode(graph, toSegment, landingX, out PlatformNodeData to)
                || HasJumpLink(graph, from.NodeId, to.NodeId))
            {
                return 0;
            }

            return AddWallTraversalLink(graph, calculator, from, to, facingDirection, wallX);
        }

        /// <summary>
        /// Appends a wall-traversal link with the config's full jump velocity as vertical speed,
        /// zero horizontal speed and no trajectory. The flight time is the up-and-down time 2v/g,
        /// floored at 0.1; for example, v 10 and GravityScale 1 give about 2.04 seconds. Always
        /// returns 1 so callers can add the result to their count.
        /// </summary>
        private static int AddWallTraversalLink(
            PlatformGraphGenerator graph,
            JumpLinkCalculator calculator,
            PlatformNodeData from,
            PlatformNodeData to,
            int facingDirection,
            float wallContactX)
        {
            float gravity = DefaultGravity * Mathf.Max(0.01F, calculator.Config.GravityScale);
            float flightTime = gravity > 0f
                ? Mathf.Max(0.1F, 2F * calculator.Config.MaxJumpVelocity / gravity)
                : 1f;
            graph.AddLink(PlatformLinkData.CreateWallTraversalJump(
                from.NodeId,
                to.NodeId,
                calculator.Config.MaxJumpVelocity,
                0f,
                flightTime,
                null,
                facingDirection,
                wallContactX));
            return 1;
        }

        /// <summary>
        /// Works like the approach-side wall check, but the rays start on the climb side, at wallX
        /// plus facing times the inset, and cast back toward the wall. Every ray must hit within
        /// the inset of wallX, on a face whose normal points toward the climb side.
        /// </summary>
        private static bool HasContinuousClimbableWall(
            PlatformGraphGenerator graph,
            float sourceY,
            float targetY,
            float wallX,
            int facingDirection)
        {
            float wallHeight = targetY - sourceY;
            if (wallHeight <= 0f || facingDirection == 0)
            {
                return false;
            }

            float sampleInset = Mathf.Max(0.15F, graph.Config.CharacterRadius * 0.5F);
            // At least 3 rays are used, one per character height of wall, and a CharacterHeight
            // below 1 is treated as 1. Example: a wall height of 5 with CharacterHeight 2 gives
            // max(3, ceil(2.5)) = 3 rays.
            int sampleCount = Mathf.Max(3, Mathf.CeilToInt(wallHeight / Mathf.Max(1F, graph.Config.CharacterHeight)));
            LayerMask mask = graph.Config.GroundLayer | graph.Config.ObstacleLayer;
            Vector2 rayDirection = facingDirection > 0 ? Vector2.left : Vector2.right;
            for (int i = 0; i < sampleCount; i++)
            {
                float normalized = (i + 0.5F) / sampleCount;
                float rayY = Mathf.Lerp(sourceY + 0.05F, targetY - 0.05F, normalized);
                float climbSideX = wallX + facingDirection * sampleInset;
                RaycastHit2D hit = Physics2D.Raycast(
                    new Vector2(climbSideX, rayY),
                    rayDirection,
                    sampleInset * 2F,
                    mask);
                if (!hit || Mathf.Abs(hit.point.x - wallX) > sampleInset || hit.normal.x * facingDirection < 0.5F)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Picks the segment's EdgeRight node for facing +1, or its EdgeLeft node for -1, ignoring
        /// transition anchors. It takes the node nearest the segment's true end, and a tie keeps
        /// the earlier node in the list. Returns false when the segment has no such node.
        /// </summary>
        private static bool TryFindPhysicalEdgeNode(
            PlatformGraphGenerator graph,
            PlatformSurfaceSegment segment,
            int facingDirection,
            out PlatformNodeData node)
        {
            node = default;
            float edgeX = facingDirection > 0 ? segment.MaxX : segment.MinX;
            PlatformNodeType edgeType = facingDirection > 0 ? PlatformNodeType.EdgeRight : PlatformNodeType.EdgeLeft;
            float bestDistance = float.MaxValue;
            bool found = false;
            for (int i = 0; i < graph.Nodes.Count; i++)
            {
                PlatformNodeData candidate = graph.Nodes[i];
                if (candidate.SurfaceGroupId != segment.GroupId
                    || candidate.NodeType != edgeType
                    || candidate.IsTransitionAnchor)
                {
                    continue;
                }

                float distance = Mathf.Abs(candidate.Position.x - edgeX);
                if (found && distance >= bestDistance)
                {
                    continue;
                }

                node = candidate;
                bestDistance = distance;
                found = true;
            }

            return found;
        }

        /// <summary>
        /// From one physical edge node, finds higher segments that begin just past that edge and
        /// tries a jump onto each. Example: EdgeInset 0.2 gives an exit inset of 0.1 and a
        /// tolerance of 0.25, so a right edge at 5 exits at 5.1. With a clearance of 0.55 the
        /// landing node is sought near 5.65.
        /// </summary>
        private static int TryAddAdjacentStepUpLinks(
            PlatformGraphGenerator graph,
            JumpLinkCalculator calculator,
            PlatformNodeData from,
            PlatformSurfaceSegment fromSegment,
            float effectiveJumpHeight)
        {
            int addedLinks = 0;
            float edgeInset = Mathf.Max(0.05F, graph.Config.EdgeInset);
            float jumpExitInset = Mathf.Max(0.05F, edgeInset * 0.5F);
            float adjacentTolerance = Mathf.Max(edgeInset + 0.05F, 0.25F);
            float horizontalClearance = GetHorizontalClearance(graph, calculator);
            // Callers pass only EdgeLeft or EdgeRight nodes here, so any node that is not
            // EdgeRight is a left edge facing -1.
            int outwardDirection = from.NodeType == PlatformNodeType.EdgeRight ? 1 : -1;
            float jumpExitX = outwardDirection > 0
                ? fromSegment.MaxX + jumpExitInset
                : fromSegment.MinX - jumpExitInset;

            for (int i = 0; i < graph.SurfaceSegments.Count; i++)
            {
                PlatformSurfaceSegment toSegment = graph.SurfaceSegments[i];
                if (!IsValidStepUpTarget(graph, fromSegment, toSegment, jumpExitX, adjacentTolerance, effectiveJumpHeight))
                {
                    continue;
                }

                float landingXSeek = jumpExitX + outwardDirection * horizontalClearance;
                if (!TryFindLandingNode(graph, toSegment, landingXSeek, out PlatformNodeData to))
                {
                    continue;
                }

                if (TryAddJumpLink(graph, calculator, from, to))
                {
                    addedLinks++;
                }
            }

            return addedLinks;
        }

        /// <summary>
        /// Links a lower segment to a higher one lying over it, by a jump at the middle of their
        /// shared x range. The overlap must be at least two clearances wide, and the jump line is
        /// clamped into the target's safe interior. Example: a source from 0 to 10, a target from 6
        /// to 8 and clearance 0.55 give an overlap from 6 to 8, 2 wide. Its middle, 7, lies inside
        /// 6.55 to 7.45 and stays 7.
        /// </summary>
        private static int TryAddOverlappingRiseLinks(
            PlatformGraphGenerator graph,
            JumpLinkCalculator calculator,
            float effectiveJumpHeight)
        {
            int addedLinks = 0;
            float horizontalClearance = GetHorizontalClearance(graph, calculator);
            // This is the tolerance for the between-levels check at the jump line, at least 0.25.
            float minimumJumpLineClearance = Mathf.Max(graph.Config.EdgeInset + 0.05F, 0.25F);

            for (int sourceIndex = 0; sourceIndex < graph.SurfaceSegments.Count; sourceIndex++)
            {
                PlatformSurfaceSegment source = graph.SurfaceSegments[sourceIndex];
                if (source == null)
                {
                    continue;
                }

                for (int targetIndex = 0; targetIndex < graph.SurfaceSegments.Count; targetIndex++)
                {
                    PlatformSurfaceSegment target = graph.SurfaceSegments[targetIndex];
                    if (target == null || target.GroupId == source.GroupId)
                    {
                        continue;
                    }

                    float riseHeight = target.Y - source.Y;
                    if (riseHeight <= MinRise || riseHeight > effectiveJumpHeight)
                    {
                        continue;
                    }

                    float overlapMinX = Mathf.Max(source.MinX, target.MinX);
                    float overlapMaxX = Mathf.Min(source.MaxX, target.MaxX);
                    if (overlapMaxX - overlapMinX < horizontalClearance * 2F)
                    {
                        continue;
                    }

                    float jumpLineX = Mathf.Clamp(
                        (overlapMinX + overlapMaxX) * 0.5F,
                        target.MinX + horizontalClearance,
                        target.MaxX - horizontalClearance);

                    // Rejects the pair when another segment lies between them at the jump line.
                    // The take-off node need not be a safe landing, but the landing node must be.
                    if (!IsFirstSurfaceAboveAtX(graph, source, target, jumpLineX, minimumJumpLineClearance)
                        || !TryFindSourceNode(graph, source, jumpLineX, out PlatformNodeData from)
                        || !TryFindLandingNode(graph, target, jumpLineX, out PlatformNodeData to)
                        || !TryAddJumpLink(graph, calculator, from, to))
                    {
                        continue;
                    }

                    addedLinks++;
                }
            }

            return addedLinks;
        }

        /// <summary>
        /// Computes a jump from the source node to the landing node with the effective maximum
        /// velocity and the config physics. It then validates the arc against ground and obstacle
        /// colliders, passing the two platforms' own colliders to the check, and adds a Jump link
        /// with the computed velocities, flight time and trajectory. Returns false without adding
        /// anything when a Jump link already joins the pair, the jump is unreachable, or the
        /// trajectory check fails.
        /// </summary>
        private static bool TryAddJumpLink(
            PlatformGraphGenerator graph,
            JumpLinkCalculator calculator,
            PlatformNodeData from,
            PlatformNodeData to,
            bool allowFullHeightRetry = false)
        {
            if (HasJumpLink(graph, from.NodeId, to.NodeId))
            {
                return false;
            }

            JumpLinkConfig config = calculator.Config;
            float maxEffectiveJumpVelocity = GetEffectiveMaxJumpVelocity(config);
            JumpCalculationResult result = JumpMovementHandler.CalculateJump(
                from.Position,
                to.Position,
                maxEffectiveJumpVelocity,
                config.GravityScale,
                config.Overshoot,
                config.MaxAirHorizontalSpeed);

            float verticalGap = to.Position.y - from.Position.y;
            if (!result.IsReachable && allowFullHeightRetry && verticalGap > 0f)
            {
                // Retry an unreachable upward jump with the overshoot that uses
                // the full arc height of the effective jump velocity.
                float gravity = DefaultGravity * Mathf.Max(0.01F, config.GravityScale);
                float maxArcHeight = (maxEffectiveJumpVelocity * maxEffectiveJumpVelocity) / (2F * gravity);
                if (maxArcHeight > verticalGap + 0.001f)
                {
                    // Example: an effective velocity of 14.14 and GravityScale 1 give an arc of
                    // about 10.19, so for a gap of 4 the retry overshoot is about 2.55, unless the
                    // configured one is larger.
                    float retryOvershoot = Mathf.Max(config.Overshoot, maxArcHeight / verticalGap);
                    result = JumpMovementHandler.CalculateJump(
                        from.Position,
                        to.Position,
                        maxEffectiveJumpVelocity,
                        config.GravityScale,
                        retryOvershoot,
                        config.MaxAirHorizontalSpeed);
                }
            }

            if (!result.IsReachable)
            {
                return false;
            }

            // TrajectoryCheckRadius is floored at 0.01 before the arc is checked.
            LayerMask mask = graph.Config.GroundLayer | graph.Config.ObstacleLayer;
            if (!JumpMovementHandler.ValidateTrajectory(
                result.Trajectory,
                mask,
                Mathf.Max(0.01F, config.TrajectoryCheckRadius),
                from.PlatformCollider,
                to.PlatformCollider,
                0.8F))
            {
                return false;
            }

            graph.AddLink(PlatformLinkData.CreateJump(
                from.NodeId,
                to.NodeId,
                result.VelocityY,
                result.VelocityX,
                result.FlightTime,
                result.Trajectory));

            return true;
        }

        /// <summary>
        /// A step-up target must be another segment that rises by more than MinRise and no more
        /// than the effective jump height. It must also span the exit point within tolerance and
        /// have no other segment between the two levels there.
        /// </summary>
        private static bool IsValidStepUpTarget(
            PlatformGraphGenerator graph,
            PlatformSurfaceSegment fromSegment,
            PlatformSurfaceSegment toSegment,
            float exitX,
            float landingTolerance,
            float effectiveJumpHeight)
        {
            if (toSegment == null || toSegment.GroupId == fromSegment.GroupId)
            {
                return false;
            }

            float riseHeight = toSegment.Y - fromSegment.Y;
            if (riseHeight <= MinRise || riseHeight > effectiveJumpHeight)
            {
                return false;
            }

            if (!toSegment.ContainsX(exitX, landingTolerance))
            {
                return false;
            }

            return IsFirstSurfaceAboveAtX(graph, fromSegment, toSegment, exitX, landingTolerance);
        }

        /// <summary>
        /// A node counts as a physical edge when it is an EdgeRight within tolerance of the
        /// segment's MaxX, or an EdgeLeft within tolerance of its MinX. The tolerance is EdgeInset
        /// plus 0.1, at least 0.25. Any other node type returns false.
        /// </summary>
        private static bool IsPhysicalEdgeNode(
            PlatformGraphGenerator graph,
            PlatformNodeData node,
            PlatformSurfaceSegment segment)
        {
            float tolerance = Mathf.Max(graph.Config.EdgeInset + 0.1F, 0.25F);
            if (node.NodeType == PlatformNodeType.EdgeRight)
            {
                return Mathf.Abs(node.Position.x - segment.MaxX) <= tolerance;
            }

            return node.NodeType == PlatformNodeType.EdgeLeft
                   && Mathf.Abs(node.Position.x - segment.MinX) <= tolerance;
        }

        private static bool TryFindSourceNode(
            PlatformGraphGenerator graph,
            PlatformSurfaceSegment segment,
            float x,
            out PlatformNodeData node)
        {
            return TryFindNodeOnSegment(graph, segment, x, requireSafeLanding: false, out node);
        }

        private static bool TryFindLandingNode(
            PlatformGraphGenerator graph,
            PlatformSurfaceSegment segment,
            float x,
            out PlatformNodeData node)
        {
            return TryFindNodeOnSegment(graph, segment, x, requireSafeLanding: true, out node);
        }

        /// <summary>
        /// Returns the segment's node nearest x. For landings, only nodes with a safe centre and
        /// clear headroom qualify. A tie keeps the first node found, and the method returns false
        /// when no node qualifies.
        /// </summary>
        private static bool TryFindNodeOnSegment(
            PlatformGraphGenerator graph,
            PlatformSurfaceSegment segment,
            float x,
            bool requireSafeLanding,
            out PlatformNodeData node)
        {
            node = default;
            float bestDistance = float.MaxValue;
            bool found = false;

            for (int i = 0; i < graph.Nodes.Count; i++)
            {
                PlatformNodeData candidate = graph.Nodes[i];
                if (candidate.SurfaceGroupId != segment.GroupId)
                {
                    continue;
                }

                if (requireSafeLanding
                    && (!HasSafeLandingCenter(graph, candidate.Position.x, segment)
                        || !HasLandingHeadClearance(graph, candidate.Position.x, segment)))
                {
                    continue;
                }

                float distance = Mathf.Abs(candidate.Position.x - x);
                if (found && distance >= bestDistance)
                {
                    continue;
                }

                node = candidate;
                bestDistance = distance;
                found = true;
            }

            return found;
        }

        /// <summary>
        /// The landing x must be at least one clearance inside both ends of the segment. The null
        /// calculator makes the clearance CharacterRadius plus 0.05, without the trajectory radius;
        /// with radius 0.5, a segment from 0 to 4 accepts 0.55 to 3.45.
        /// </summary>
        private static bool HasSafeLandingCenter(
            PlatformGraphGenerator graph,
            float landingX,
            PlatformSurfaceSegment segment)
        {
            float horizontalClearance = GetHorizontalClearance(graph, null);
            return landingX >= segment.MinX + horizontalClearance
                   && landingX <= segment.MaxX - horizontalClearance;
        }

        /// <summary>
        /// Overlaps a character-sized box standing just above the surface and fails on any ground
        /// or obstacle collider in it. The landing platform's own collider is tolerated, unless it
        /// also carries another surface segment inside the box's height band at this x, which would
        /// put a ceiling over the landing.
        /// </summary>
        private static bool HasLandingHeadClearance(
            PlatformGraphGenerator graph,
            float landingX,
            PlatformSurfaceSegment segment)
        {
            float clearanceHeight = Mathf.Max(0.05F, graph.Config.CharacterHeight);
            float clearanceBottom = segment.Y + 0.05F;
            float clearanceTop = clearanceBottom + clearanceHeight;

            Vector2 center = new Vector2(landingX, clearanceBottom + clearanceHeight * 0.5F);
            Vector2 size = new Vector2(
                Mathf.Max(graph.Config.CharacterRadius * 2F, 0.1F),
                clearanceHeight);
            LayerMask mask = graph.Config.GroundLayer | graph.Config.ObstacleLayer;
            Collider2D[] hits = Physics2D.OverlapBoxAll(center, size, 0F, mask);
            for (int i = 0; i < hits.Length; i++)
            {
                Collider2D hit = hits[i];
                if (hit == null)
                {
                    continue;
                }

                if (hit == segment.Collider)
                {
                    if (HasSameColliderSurfaceInsideClearance(
                        graph,
                        hit,
                        segment,
                        landingX,
                        clearanceBottom,
                        clearanceTop))
                    {
                        return false;
                    }

                    continue;
                }

                return false;
            }

            return true;
        }

        /// <summary>
        /// Searches the other segments built from the same collider for one that spans landingX
        /// within CharacterRadius, at a height above the clearance bottom and no higher than its
        /// top.
        /// </summary>
        private static bool HasSameColliderSurfaceInsideClearance(
            PlatformGraphGenerator graph,
            Collider2D collider,
            PlatformSurfaceSegment landingSegment,
            float landingX,
            float clearanceBottom,
            float clearanceTop)
        {
            float horizontalTolerance = Mathf.Max(0.05F, graph.Config.CharacterRadius);
            for (int i = 0; i < graph.SurfaceSegments.Count; i++)
            {
                PlatformSurfaceSegment candidate = graph.SurfaceSegments[i];
                if (candidate == null
                    || candidate == landingSegment
                    || candidate.Collider != collider
                    || !candidate.ContainsX(landingX, horizontalTolerance))
                {
                    continue;
                }

                if (candidate.Y > clearanceBottom && candidate.Y <= clearanceTop)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns false when a third segment spans x within tolerance at a height strictly between
        /// the two levels. The margin at each level is a tenth of the tolerance, at least 0.05.
        /// Example: tolerance 0.25 gives a margin of 0.05, so for levels 0 and 2 a segment at 1
        /// blocks but one at 0.03 does not.
        /// </summary>
        private static bool IsFirstSurfaceAboveAtX(
            PlatformGraphGenerator graph,
            PlatformSurfaceSegment fromSegment,
            PlatformSurfaceSegment toSegment,
            float x,
            float tolerance)
        {
            float verticalClearance = Mathf.Max(0.05F, tolerance * 0.1F);

            for (int i = 0; i < graph.SurfaceSegments.Count; i++)
            {
                PlatformSurfaceSegment candidate = graph.SurfaceSegments[i];
                if (candidate == null
                    || candidate.GroupId == fromSegment.GroupId
                    || candidate.GroupId == toSegment.GroupId
                    || !candidate.ContainsX(x, tolerance))
                {
                    continue;
                }

                if (candidate.Y > fromSegment.Y + verticalClearance
                    && candidate.Y < toSegment.Y - verticalClearance)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Matches only links of type Jump in the exact direction from-to; links of other types do
        /// not count.
        /// </summary>
        private static bool HasJumpLink(
            PlatformGraphGenerator graph,
            int fromNodeId,
            int toNodeId)
        {
            for (int i = 0; i < graph.Links.Count; i++)
            {
                PlatformLinkData link = graph.Links[i];
                if (link.FromNodeId == fromNodeId
                    && link.ToNodeId == toNodeId
                    && link.LinkType == PlatformLinkType.Jump)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns the distance kept between a landing point and a segment end: the larger of
        /// CharacterRadius and the trajectory check radius, plus 0.05. Example: radius 0.5 and
        /// check radius 0.3 give 0.55. A null calculator leaves out the trajectory radius.
        /// </summary>
        private static float GetHorizontalClearance(
            PlatformGraphGenerator graph,
            JumpLinkCalculator calculator)
        {
            float physicsRadius = calculator != null ? calculator.Config.TrajectoryCheckRadius : 0F;
            return Mathf.Max(graph.Config.CharacterRadius, physicsRadius) + 0.05F;
        }

        /// <summary>
        /// With single smart jump or no air jumps, this is MaxJumpHeight floored at 0. Otherwise it
        /// is the larger of MaxJumpHeight and the chain peak. Example: MaxJumpVelocity 10,
        /// GravityScale 1 and one air jump without its own velocity give 5.10 + 5.10 = 10.19 units.
        /// </summary>
        private static float GetEffectiveMaxJumpHeight(JumpLinkConfig config)
        {
            if (config.UseSingleSmartJump)
            {
                return Mathf.Max(0F, config.MaxJumpHeight);
            }

            int airJumpCount = Mathf.Max(0, config.AirJumpCount);
            if (airJumpCount == 0)
            {
                return Mathf.Max(0F, config.MaxJumpHeight);
            }

            float gravity = DefaultGravity * Mathf.Max(0.01F, config.GravityScale);
            // The chain peak adds the arc height of every air jump to the arc
            // height of the ground jump.
            float groundArcHeight = (config.MaxJumpVelocity * config.MaxJumpVelocity) / (2F * gravity);
            float smartAirVelocity = config.AirJumpVelocity > 0F ? config.AirJumpVelocity : config.MaxJumpVelocity;
            float airArcHeight = (smartAirVelocity * smartAirVelocity) / (2F * gravity);
            float chainPeakHeight = groundArcHeight + airJumpCount * airArcHeight;
            return Mathf.Max(config.MaxJumpHeight, chainPeakHeight);
        }

        /// <summary>
        /// Converts the effective height back to a launch velocity with v = sqrt(2gh), so a single
        /// jump reaches that height; 10.19 units with gravity 9.81 needs about 14.14. Without smart
        /// jump or air jumps, it returns MaxJumpVelocity unchanged.
        /// </summary>
        private static float GetEffectiveMaxJumpVelocity(JumpLinkConfig config)
        {
            if (config.UseSingleSmartJump || config.AirJumpCount > 0)
            {
                float gravity = DefaultGravity * Mathf.Max(0.01F, config.GravityScale);
                return Mathf.Sqrt(2F * gravity * GetEffectiveMaxJumpHeight(config));
            }

            return config.MaxJumpVelocity;
        }
    }
}
