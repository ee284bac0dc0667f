/*
 * Physics2D probes around a summon's Core position that support jump and cliff-edge decisions.
 * IsDirectlyBelowTarget decides whether a platform overhead blocks or carries a target that is
 * high above. FindEdgeInDirection walks sideways to find where the ground under the current height
 * ends. GetEdgePositionForJump combines the two to choose an edge to walk to. DetectPlatformsAbove
 * and GetNextJumpTarget share FillPlatformsAbove, which samples upward and returns platforms
 * sorted by height. GetNextJumpTarget fills a static buffer and empties it before returning. Every
 * cast is wrapped in a diagnostics measurement under its own metric kind.
 */
using System.Collections.Generic;
using DALROVO.PlatformNavigation;
using UnityEngine;

namespace DALROVO.Summon
{
    internal static class SummonPlatformProbe
    {
        internal static bool IsDirectlyBelowTarget(SummonComponent owner, Transform target)
        {
            if (target == null)
            {
                return false;
            }

            // The check needs a target more than the jump threshold above the core; otherwise the
            // summon counts as not below it.
            var verticalDistance = target.position.y - owner.Core.Position.y;
            if (verticalDistance <= owner.JumpHeightThreshold)
            {
                return false;
            }

            var horizontalDistance = Mathf.Abs(target.position.x - owner.Core.Position.x);
            // Targets more than 10 units away horizontally are not treated as overhead.
            if (horizontalDistance > 10f)
            {
                return false;
            }

            var collisionSenses = owner.PlatformProbeCollisionSenses;
            if (collisionSenses == null)
            {
                return false;
            }

            // The box is 0.5 wide and 0.1 tall and starts 0.5 above the core. It is swept up by
            // the full vertical distance, so it reaches 0.5 past the target's height.
            var origin = (Vector2)(owner.Core.Position + (Vector3.up * 0.5f));
            var boxSize = new Vector2(0.5f, 0.1f);
            var castDistance = verticalDistance;
            RaycastHit2D hit;
            using (PlatformNavigationDiagnostics.Measure(
                       PlatformNavigationMetricKind.ProbeDirectObstruction))
            {
                hit = Physics2D.BoxCast(
                    origin,
                    boxSize,
                    0f,
                    Vector2.up,
                    castDistance,
                    (int)collisionSenses.WhatIsAllPlatform);
            }

            if (hit.collider != null)
            {
                var hitLayer = 1 << hit.collider.gameObject.layer;
                // The first hit is not one-way, so a solid platform blocks the way up and the
                // summon counts as directly below.
                if ((hitLayer & (int)DALROVO.CoreSystem.CollisionSenses.OneWayPlatformLayer) == 0)
                {
                    return true;
                }

                // The first hit was one-way, which can be passed from below, so a second cast
                // looks only for solid platforms over the same span.
                return HasNonOneWayObstructionAbove(
                    collisionSenses,
                    origin,
                    boxSize,
                    castDistance);
            }

            return false;
        }

        internal static Vector2? GetEdgePositionForJump(SummonComponent owner, Transform target)
        {
            if (target == null)
            {
                return null;
            }

            // Only look for a cliff edge while actually standing on ground; otherwise there is
            // no valid edge to walk to.
            if (!owner.IsGrounded)
            {
                return null;
            }

            // Positive values mean the target is above the core, negative values mean it is below.
            var verticalDistance = target.position.y - owner.Core.Position.y;
            var targetX = target.position.x;

            // Never redirect while the owner itself is performing an in-place jump.
            if (target == owner.OwnerTransform && owner.PlatformProbeIsOwnerJumpingInPlace())
            {
                return null;
            }

            // Try to find an edge when directly below the target (so we can jump straight up).
            if (IsDirectlyBelowTarget(owner, target))
            {
                // An edge on each side is found, and the one closer in x to the target is chosen;
                // a tie picks the right edge. Example: edges at -3 and 4 with the target at x 2
                // give distances 5 and 2, so the edge at 4 is used.
                var leftEdge = FindEdgeInDirection(owner, -1);
                var rightEdge = FindEdgeInDirection(owner, 1);
                var leftDistance = Mathf.Abs(targetX - leftEdge);
                var rightDistance = Mathf.Abs(targetX - rightEdge);
                var bestEdge = leftDistance < rightDistance ? leftEdge : rightEdge;

                // The returned edge keeps the core's current height.
                return new Vector2(bestEdge, owner.Core.Position.y);
            }

            // Try to find an edge when the target is above the jump threshold and no valid
            // path exists: walk to the cliff edge closest to the target first.
            if (verticalDistance > owner.JumpHeightThreshold && !owner.HasValidPath())
            {
                var leftEdge = FindEdgeInDirection(owner, -1);
                var rightEdge = FindEdgeInDirection(owner, 1);
                var leftDistance = Mathf.Abs(targetX - leftEdge);
                var rightDistance = Mathf.Abs(targetX - rightEdge);
                var bestEdge = leftDistance < rightDistance ? leftEdge : rightEdge;

                return new Vector2(bestEdge, owner.Core.Position.y);
            }

            // Only use an edge-walk fallback when there is no usable platform path AND the fall
            // is large enough to warrant stepping off a cliff.
            if (verticalDistance < -(owner.JumpHeightThreshold) && !owner.HasValidPath())
            {
                // The summon steps off toward the target's side, and only if ground extends that
                // way for the check distance; otherwise no edge is returned.
                var direction = targetX > owner.Core.Position.x ? 1 : -1;
                var checkDistance = owner.GroundAheadCheckDistance;

                if (owner.HasGroundInDirection(direction, checkDistance))
                {
                    return new Vector2(FindEdgeInDirection(owner, direction), owner.Core.Position.y);
                }
            }

            return null;
        }

        internal static List<SummonComponent.PlatformInfo> DetectPlatformsAbove(
            SummonComponent owner,
            float maxHeight,
            float horizontalOffset = 0f)
        {
            var platforms = new List<SummonComponent.PlatformInfo>();
            FillPlatformsAbove(owner, maxHeight, horizontalOffset, platforms);
            return platforms;
        }

        private static void FillPlatformsAbove(
            SummonComponent owner,
            float maxHeight,
            float horizontalOffset,
            List<SummonComponent.PlatformInfo> platforms)
        {
            platforms.Clear();

            var collisionSenses = owner.PlatformProbeCollisionSenses;
            if (collisionSenses == null)
            {
                return;
            }

            var ownerPosition = (Vector2)owner.Core.Position;
            var movement = owner.PlatformProbeMovement;
            // The horizontal offset is mirrored by facing, so a positive offset means "ahead".
            // Without a movement component, facing counts as right.
            var facingDirection = movement != null ? movement.FacingDirection : 1;
            var stepSize = 1f; // Detection granularity: step roughly one unit at a time.
            var currentHeight = stepSize;

            while (currentHeight <= maxHeight)
            {
                // Samples sit at heights 1, 2, 3 and so on up to maxHeight. Each ray is cast down
                // 1.5, so it overlaps the previous sample by 0.5 and a surface between samples is
                // still hit.
                var checkPosition = ownerPosition + (Vector2.up * currentHeight)
                    + (Vector2.right * horizontalOffset * facingDirection);

                RaycastHit2D hit;
                using (PlatformNavigationDiagnostics.Measure(
                           PlatformNavigationMetricKind.ProbePlatformAbove))
                {
                    hit = Physics2D.Raycast(
                        checkPosition,
                        Vector2.down,
                        stepSize + 0.5f,
                        (int)collisionSenses.WhatIsAllPlatform);
                }

                if (hit.collider != null)
                {
                    var platformHeight = hit.point.y - ownerPosition.y;

                    // Keep detection height-driven only: platforms below the jump threshold are
                    // treated as reachable steps and are filtered out here.
                    if (platformHeight >= owner.JumpHeightThreshold)
                    {
                        var alreadyExists = false;
                        foreach (var platform in platforms)
                        {
                            // A collider hit from several samples is kept only once, with the data
                            // from its lowest hitting sample, because the samples run upward.
                            if (platform.Collider == hit.collider)
                            {
                                alreadyExists = true;
                                break;
                            }
                        }

                        if (!alreadyExists)
                        {
                            var hitLayer = 1 << hit.collider.gameObject.layer;
                            var isOneWay = (hitLayer & (int)DALROVO.CoreSystem.CollisionSenses.OneWayPlatformLayer) != 0;

                            platforms.Add(new SummonComponent.PlatformInfo
                            {
                                Position = hit.point,
                                Height = platformHeight,
                                IsOneWay = isOneWay,
                                Collider = hit.collider
                            });
                        }
                    }
                }

                currentHeight += stepSize;
            }

            platforms.Sort(PlatformHeightComparison);
        }

        internal static SummonComponent.PlatformInfo GetNextJumpTarget(SummonComponent owner)
        {
            if (!owner.HasOwner)
            {
                return default;
            }

            var verticalDistance = owner.OwnerTransform.position.y - owner.Core.Position.y;
            if (verticalDistance <= owner.JumpHeightThreshold)
            {
                return default;
            }

            var horizontalOffset = Mathf.Clamp(
                owner.OwnerTransform.position.x - owner.Core.Position.x,
                -3f,
                3f);

            try
            {
                // The fill applies facing to the offset, so pre-apply facing to keep it world-space.
                var movement = owner.PlatformProbeMovement;
                var facingDirection = movement != null ? movement.FacingDirection : 1;
                // Adding 1 to the height keeps the owner's own standing level inside the sampled
                // range.
                FillPlatformsAbove(owner, verticalDistance + 1f, horizontalOffset * facingDirection, platformsBuffer);

                // The list is sorted lowest first, so the first platform within MaxJumpHeight is
                // the lowest reachable one.
                foreach (var platform in platformsBuffer)
                {
                    if (platform.Height <= owner.MaxJumpHeight)
                    {
                        return platform;
                    }
                }

                // No detected platform is within the usable jump height: aim at the owner's
                // height when reachable, otherwise at the maximum jump height.
                if (verticalDistance <= owner.MaxJumpHeight)
                {
                    // The fallback targets have no collider and sit straight above the core's x.
                    return new SummonComponent.PlatformInfo
                    {
                        Position = new Vector2(owner.Core.Position.x, owner.OwnerTransform.position.y),
                        Height = verticalDistance,
                        IsOneWay = false,
                        Collider = null
                    };
                }

                return new SummonComponent.PlatformInfo
                {
                    Position = new Vector2(owner.Core.Position.x, owner.Core.Position.y + owner.MaxJumpHeight),
                    Height = owner.MaxJumpHeight,
                    IsOneWay = false,
                    Collider = null
                };
            }
            finally
            {
                // The shared buffer is emptied on every exit, including returns from inside the
                // loop and exceptions, so it starts each call empty.
                platformsBuffer.Clear();
            }
        }

        private static bool HasNonOneWayObstructionAbove(
            DALROVO.CoreSystem.CollisionSenses collisionSenses,
            Vector2 origin,
            Vector2 size,
            float distance)
        {
            // The mask keeps all platform layers except the one-way layer bits.
            var blockingMask = collisionSenses.WhatIsAllPlatform.value
                               & ~DALROVO.CoreSystem.CollisionSenses.OneWayPlatformLayer.value;
            RaycastHit2D hit;
            using (PlatformNavigationDiagnostics.Measure(
                       PlatformNavigationMetricKind.ProbeSolidObstruction))
            {
                hit = Physics2D.BoxCast(origin, size, 0f, Vector2.up, distance, blockingMask);
            }

            return hit.collider != null;
        }

        private static int ComparePlatformHeight(
            SummonComponent.PlatformInfo a,
            SummonComponent.PlatformInfo b)
        {
            return a.Height.CompareTo(b.Height);
        }

        /// <summary>
        /// One list is reused across GetNextJumpTarget calls instead of allocating a new one per
        /// call.
        /// </summary>
        private static readonly List<SummonComponent.PlatformInfo> platformsBuffer =
            new List<SummonComponent.PlatformInfo>();
        /// <summary>
        /// A delegate cached once, so sorting does not create a new one from the method group on
        /// every fill.
        /// </summary>
        private static readonly System.Comparison<SummonComponent.PlatformInfo> PlatformHeightComparison =
            ComparePlatformHeight;

        private static float FindEdgeInDirection(SummonComponent owner, int direction)
        {
            var collisionSenses = owner.PlatformProbeCollisionSenses;
            if (collisionSenses == null)
            {
                return owner.Core.Position.x;
            }

            // The scan runs in 0.5 steps from 0.5 out to 14.5. At each step, a ray is cast 1.5
            // down from the core's height.
            var checkStep = 0.5f;
            var maxSearchDistance = 15f;
            var currentDistance = checkStep;

            while (currentDistance < maxSearchDistance)
            {
                var checkX = owner.Core.Position.x + (direction * currentDistance);
                var checkPosition = new Vector2(checkX, owner.Core.Position.y);

                RaycastHit2D hit;
                using (PlatformNavigationDiagnostics.Measure(
                           PlatformNavigationMetricKind.ProbeEdgeScan))
                {
                    hit = Physics2D.Raycast(
                        checkPosition,
                        Vector2.down,
                        1.5f,
                        (int)collisionSenses.WhatIsAllPlatform);
                }

                if (hit.collider == null)
                {
                    // The edge is placed halfway between the last supported sample and the first
                    // empty one. Example: hits at 0.5 and 1.0 and a miss at 1.5 give an edge 1.25
                    // away in the given direction.
                    return owner.Core.Position.x + (direction * (currentDistance - (checkStep * 0.5f)));
                }

                currentDistance += checkStep;
            }

            // If ground continues for the whole scan, the edge is reported 15 units away.
            return owner.Core.Position.x + (direction * maxSearchDistance);
        }
    }
}
