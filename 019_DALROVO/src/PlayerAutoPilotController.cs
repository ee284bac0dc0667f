/*
 * Turns room objectives into autopilot state and picks the points the autopilot paths toward.
 * Combat goals are moved onto a walkable platform surface near the bottom of the target's
 * collider. Exit goals are projected to ground on the configured platform layers. A per-frame
 * budget caps route queries, and its counter resets the first time it is checked in a new frame.
 * Instance ids from objectives are resolved through the combat-targeting and door lookups before
 * currentTarget, CurrentObjective, lastNavigationTarget and the exit-door lock are updated.
 */
using DALROVO.CoreSystem;
using DALROVO.Item;
using TelnoLio.Pathfinding2D;
using UnityEngine;

namespace DALROVO
{
    public partial class PlayerAutoPilotController : MonoBehaviour, IPlayerAutoPilotController, IPlayerAutoPilotInteractionController
    {
        private static Vector2 ResolveExitPathTarget(Platform2DPathfinder pathfinder, Vector2 targetPosition)
        {
            // Unity's overloaded truth test also treats a destroyed pathfinder as missing. The raw
            // target is then used unchanged.
            var graphGenerator = pathfinder ? pathfinder.GraphGenerator : null;
            if (graphGenerator == null)
                return targetPosition;

            return PlatformTargetProjection.ProjectTargetToGround(
                targetPosition,
                graphGenerator.Config.AllPlatformLayers,
                4f);
        }

        private static Vector2 ResolveCombatPathTarget(
            Platform2DPathfinder pathfinder,
            Core target,
            Vector2 targetPosition)
        {
            // First finds the bottom of the target's collider, then picks the platform surface
            // that best matches that height.
            return ResolveCombatPathTargetFromSupport(
                pathfinder,
                targetPosition,
                ResolveCombatSupportPoint(target, targetPosition));
        }

        /// <summary>
        /// Returns the target's x paired with the lowest y of its collider bounds. For example, a
        /// target at (3, 5) whose collider bottom is 4.2 gives (3, 4.2). If the target, its
        /// CollisionSenses or its collider is missing, or the bottom is not finite, the given
        /// position is returned.
        /// </summary>
        private static Vector2 ResolveCombatSupportPoint(Core target, Vector2 targetPosition)
        {
            if (!target ||
                !target.TryGetCoreComponent<CollisionSenses>(out var collisionSenses) ||
                !collisionSenses ||
                !collisionSenses.Coll)
            {
                return targetPosition;
            }

            var supportY = collisionSenses.Coll.bounds.min.y;
            if (float.IsNaN(supportY) || float.IsInfinity(supportY))
                return targetPosition;

            return new Vector2(targetPosition.x, supportY);
        }

        private static Vector2 ResolveCombatPathTargetFromSupport(
            Platform2DPathfinder pathfinder,
            Vector2 targetPosition,
            Vector2 supportPoint)
        {
            var graphGenerator = pathfinder ? pathfinder.GraphGenerator : null;
            if (graphGenerator == null || graphGenerator.SurfaceSegments == null)
                return targetPosition;

            // Widens the x-containment test by the character radius plus the edge inset, so ledges
            // that the character's body overlaps still count. The widening is never less than
            // JumpTraversalProgressEpsilon.
            var xEpsilon = Mathf.Max(
                JumpTraversalProgressEpsilon,
                graphGenerator.Config.CharacterRadius + graphGenerator.Config.EdgeInset);
            PlatformSurfaceSegment bestAboveSegment = null;
            PlatformSurfaceSegment bestFallthroughSegment = null;
            for (var i = 0; i < graphGenerator.SurfaceSegments.Count; i++)
            {
                var segment = graphGenerator.SurfaceSegments[i];
                if (segment == null || !segment.ContainsX(targetPosition.x, xEpsilon))
                    continue;

                var verticalDistanceToTarget = segment.Y - targetPosition.y;
                var verticalDistanceToCollider = Mathf.Abs(supportPoint.y - segment.Y);
                var targetBelowSurface = targetPosition.y - segment.Y;
                // A segment qualifies only if it lies no more than 0.05 above the target and is
                // within 2.05 of the support height, or the target stands at most 2.05 above it.
                // For example, a target at y 5 over a segment at y 3.5 gives -1.5 and 1.5, so the
                // segment qualifies.
                if (verticalDistanceToTarget <= 0.05f &&
                    (verticalDistanceToCollider <= 2.05f ||
                    targetBelowSurface <= 2.05f))
                {
                    if (segment.ContainsX(targetPosition.x, 0f))
                    {
                        if (IsBetterCombatSupportSurface(segment, bestAboveSegment, supportPoint.y))
                            bestAboveSegment = segment;
                    }
                    else if (IsBetterCombatSupportSurface(segment, bestFallthroughSegment, supportPoint.y))
                    {
                        bestFallthroughSegment = segment;
                    }
                }
            }

            var bestSegment = bestAboveSegment ?? bestFallthroughSegment;
            if (bestSegment == null)
                return targetPosition;

            var inset = Mathf.Max(0f, graphGenerator.Config.EdgeInset);
            var targetMinX = bestSegment.MinX + inset;
            var targetMaxX = bestSegment.MaxX - inset;
            // Keeps the point at least the edge inset away from both ends. When the segment is
            // narrower than two insets, its midpoint is used instead. For example, a segment from
            // 0 to 1 with an inset of 0.6 gives 0.6 > 0.4, so x becomes 0.5.
            var clampedX = targetMinX <= targetMaxX
                ? Mathf.Clamp(targetPosition.x, targetMinX, targetMaxX)
                : (bestSegment.MinX + bestSegment.MaxX) * 0.5f;
            return new Vector2(clampedX, bestSegment.Y);
        }

        /// <summary>
        /// Ranks surfaces by closeness to the support height, then by higher Y, then by smaller
        /// MinX, then by smaller MaxX, then by lower GroupId. Near-ties are therefore settled by a
        /// fixed order, not by list position.
        /// </summary>
        private static bool IsBetterCombatSupportSurface(
            PlatformSurfaceSegment candidate,
            PlatformSurfaceSegment current,
            float supportY)
        {
            if (current == null)
                return true;

            var candidateScore = Mathf.Abs(candidate.Y - supportY);
            var currentScore = Mathf.Abs(current.Y - supportY);
            if (!Mathf.Approximately(candidateScore, currentScore))
                return candidateScore < currentScore;

            if (!Mathf.Approximately(candidate.Y, current.Y))
                return candidate.Y > current.Y;

            if (!Mathf.Approximately(candidate.MinX, current.MinX))
                return candidate.MinX < current.MinX;

            if (!Mathf.Approximately(candidate.MaxX, current.MaxX))
                return candidate.MaxX < current.MaxX;

            return candidate.GroupId < current.GroupId;
        }

        private bool TryConsumeRouteQueryBudget()
        {
            // The counter is reset lazily on the first call in each new frame, so no per-frame
            // update is needed.
            if (routeQueryFrame != Time.frameCount)
            {
                routeQueryFrame = Time.frameCount;
                routeQueriesThisFrame = 0;
            }

            // If MaxRouteQueriesPerFrame is zero or less, every request is refused.
            if (routeQueriesThisFrame >= settings.MaxRouteQueriesPerFrame)
                return false;

            routeQueriesThisFrame++;
            return true;
        }

        private void ApplyRoomObjective(PlayerAutoPilotRoomObjective? objective)
        {
            // A null objective clears both the target and the objective.
            if (!objective.HasValue)
            {
                currentTarget = null;
                CurrentObjective = PlayerAutoPilotObjective.None;
                return;
            }

            var roomObjective = objective.Value;
            switch (roomObjective.Type)
            {
                case PlayerAutoPilotRoomObjectiveType.CombatTarget:
                    currentTarget = ResolveCombatTargetByInstanceId(roomObjective.TargetInstanceId);
                    // If the id no longer resolves to a valid combat target, the objective drops
                    // to None and the last navigation target is left unchanged.
                    CurrentObjective = currentTarget
                        ? PlayerAutoPilotObjective.Combat
                        : PlayerAutoPilotObjective.None;
                    if (CurrentObjective == PlayerAutoPilotObjective.Combat)
                        lastNavigationTarget = roomObjective.TargetPosition;
                    break;
                case PlayerAutoPilotRoomObjectiveType.ExitDoor:
                    currentTarget = null;
                    CurrentObjective = PlayerAutoPilotObjective.ExitRoom;
                    // A resolved door locks the exit target and records its position. An
                    // unresolved door releases any existing lock, while the objective stays
                    // ExitRoom.
                    if (TryResolveExitDoorByInstanceId(roomObjective.TargetInstanceId, out var door))
                    {
                        lockedExitDoorTarget = door;
                        hasLockedExitDoorTarget = true;
                        lastNavigationTarget = door.transform.position;
                        lastExitDoorTarget = FormatExitDoorTarget(door);
                    }
                    else
                    {
                        ReleaseExitDoorTargetLock("DoorInvalid");
                    }
                    break;
                case PlayerAutoPilotRoomObjectiveType.ExitFallback:
                    currentTarget = null;
                    CurrentObjective = PlayerAutoPilotObjective.ExitRoom;
                    // The fallback drops any door lock and navigates straight to the position the
                    // objective supplies.
                    ReleaseExitDoorTargetLock("ExitFallback");
                    lastNavigationTarget = roomObjective.TargetPosition;
                    break;
                default:
                    currentTarget = null;
                    CurrentObjective = PlayerAutoPilotObjective.None;
                    break;
            }
        }

        private static Core ResolveCombatTargetByInstanceId(int instanceId)
        {
            return PlayerAutoPilotTargeting.TryFindValidCombatTargetByInstanceId(instanceId, out var target)
                ? target
                : null;
        }

        private static bool TryResolveExitDoorByInstanceId(int instanceId, out POBPickup door)
        {
            // A door is accepted only if it is an active room-transition door and also passes
            // IsValidExitDoorTarget. On failure the out value is null.
            if (POBPickup.TryGetActiveRoomTransitionDoorByInstanceId(instanceId, out var resolvedDoor) &&
                IsValidExitDoorTarget(resolvedDoor))
            {
                door = resolvedDoor;
                return true;
            }

            door = null;
            return false;
        }
    }
}
