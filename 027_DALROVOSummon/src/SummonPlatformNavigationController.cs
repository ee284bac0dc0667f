/*
 * Drives a summon's platform pathfinding through a PlatformNavigationAgent and exposes the agent's
 * current command and path state. UpdatePath is meant to run every tick. It snaps the start
 * position to the ground contact, refreshes the current command on every call, and rebuilds the
 * path at most once every 0.05 of summon time. It resets the agent when there is no target or the
 * target is close. When the pathfinder fails with no query pending, it falls back to a walk
 * command toward a jump edge, or else clears the command. The executed-revision field lets a
 * traversal command of a given type be acted on once per agent command revision.
 */
using DALROVO.PlatformNavigation;
using TelnoLio.Pathfinding2D;
using UnityEngine;

namespace DALROVO.Summon
{
    internal sealed class SummonPlatformNavigationController
    {
        private const float PathUpdateInterval = 0.05f;
        private const float IntegralPositionTolerance = 0.3f;
        private readonly PlatformNavigationAgent _agent = new PlatformNavigationAgent();
        private float _lastPathUpdateTime;
        private bool _hasLoggedNoPathWarning;
        /// <summary>
        /// -1 means no command revision has been executed yet. ResetRuntimeState restores this
        /// value.
        /// </summary>
        private int _executedTraversalRevision = -1;

        internal PlatformNavigationCommandFrame CurrentFrame =>
            SummonNavigationAdapter.ToFrame(_agent.CurrentCommand);

        internal Platform2DPathfinder Pathfinder => _agent.Pathfinder;

        internal Platform2DPath CurrentPath => _agent.CurrentPath;

        internal bool HasValidPath => _agent.HasValidPath;

        internal bool HasPendingPathQuery => _agent.HasPendingPathQuery;

        internal void Initialize(GameObject host)
        {
            _agent.Initialize(host, null);
        }

        internal void ResetRuntimeState()
        {
            _lastPathUpdateTime = 0f;
            _hasLoggedNoPathWarning = false;
            _executedTraversalRevision = -1;
            _agent.ResetRuntimeState();
        }

        internal bool HasUnexecutedTraversal(PlatformNavigationCommandType commandType)
        {
            return _agent.HasUnexecutedCommand(commandType, _executedTraversalRevision);
        }

        /// <summary>
        /// The revision is recorded only when the agent's current frame has the given type, so
        /// marking a different type does not suppress the pending traversal.
        /// </summary>
        internal void MarkTraversalExecuted(PlatformNavigationCommandType commandType)
        {
            if (_agent.CurrentFrame.CommandType == commandType)
            {
                _executedTraversalRevision = _agent.CommandRevision;
            }
        }

        internal bool HasPendingJumpOrFall()
        {
            return _agent.HasPendingTraversal(PlatformNavigationCommandType.JumpOrFall);
        }

        internal void UpdatePath(SummonComponent owner)
        {
            if (owner == null)
            {
                return;
            }

            var actorPosition = owner.NavigationPosition;
            var collisionSenses = owner.Core != null
                ? owner.Core.GetCoreComponent<DALROVO.CoreSystem.CollisionSenses>()
                : null;
            // The Ground hit converts to true when its cast struck a collider; without collision
            // senses, the actor counts as airborne.
            var isGrounded = collisionSenses != null && (bool)collisionSenses.Ground;
            var groundPoint = collisionSenses != null ? (Vector2)collisionSenses.Ground.point : default;
            // When grounded, the path starts at the ground contact height instead of the actor's
            // pivot height.
            var pathStartPosition = ResolveGroundedPathPosition(actorPosition, isGrounded, groundPoint);

            if (!owner.TryGetNavigationTarget(out var target))
            {
                PlatformNavigationDiagnostics.Increment(
                    PlatformNavigationCounterKind.SummonSkipMissingTarget);
                // With no target, the agent's path and command are dropped so that no stale route
                // is followed.
                _agent.ResetRuntimeState();
                return;
            }

            // Refresh the current command against the current position between replans.
            _agent.RefreshCurrentCommand(pathStartPosition, isGrounded);

            // Throttle path-building to limit cost while still allowing the runtime executor
            // to keep reacting every frame.
            if (owner.SummonNow - _lastPathUpdateTime < PathUpdateInterval)
            {
                // Example: a last rebuild at 1.00 and SummonNow at 1.03 give 0.03 < 0.05, so only
                // the refresh above runs this tick.
                PlatformNavigationDiagnostics.Increment(
                    PlatformNavigationCounterKind.SummonSkipThrottled);
                return;
            }

            _lastPathUpdateTime = owner.SummonNow;

            var targetPosition = owner.ProjectNavigationTargetToGround(target);
            var horizontalDistance = Vector2.Distance(pathStartPosition, targetPosition);
            var verticalDistance = targetPosition.y - pathStartPosition.y;

            // The skip needs both conditions: the target must be within the minimum pathfinding
            // distance and within the jump threshold vertically. A close target that is high above
            // still gets a path.
            if (horizontalDistance < owner.NavigationMinPathfindingDistance
                && Mathf.Abs(verticalDistance) < owner.JumpHeightThreshold)
            {
                PlatformNavigationDiagnostics.Increment(
                    PlatformNavigationCounterKind.SummonSkipNearTarget);
                _agent.ResetRuntimeState();
                return;
            }

            PlatformNavigationDiagnostics.Increment(
                PlatformNavigationCounterKind.SummonPathEligible);
            if (_agent.UpdatePath(
                    pathStartPosition,
                    targetPosition,
                    isGrounded,
                    owner.NavigationMinPathfindingDistance))
            {
                // A found path clears the no-path flag and leaves the agent's new command in
                // place.
                _hasLoggedNoPathWarning = false;
                return;
            }

            if (_agent.HasPendingPathQuery)
            {
                // While the query result is outstanding, the command is emptied rather than left
                // pointing at an older route.
                _agent.SetCurrentCommand(null, false);
                return;
            }

            // No path was found by the pathfinder. Try an edge-based fallback before
            // concluding that no traversal is possible.

            // Try to find an edge on the cliff when standing on a short platform with the target
            // above the jump threshold. This lets the actor walk to the cliff edge and then jump.
            var jumpEdgePosition = owner.GetNavigationEdgePositionForJump();
            // The edge is used only when it is more than 0.3 units away horizontally. At or nearer
            // than that, the actor counts as already at the edge, and the command is cleared
            // below.
            if (jumpEdgePosition.HasValue
                && Mathf.Abs(jumpEdgePosition.Value.x - pathStartPosition.x) > IntegralPositionTolerance)
            {
                // The walk direction is the sign of the edge's x relative to the start: +1 for
                // right, -1 for left.
                var direction = jumpEdgePosition.Value.x > pathStartPosition.x ? 1 : -1;
                _agent.SetCurrentCommand(MoveCommand.Walk(
                    new Vector3(jumpEdgePosition.Value.x, jumpEdgePosition.Value.y, 0f),
                    0f,
                    direction), false);
                PlatformNavigationDiagnostics.Increment(
                    PlatformNavigationCounterKind.SummonDetourCommands);
                return;
            }

            // No viable traversal was found. Leave the command empty so that the executor
            // can hold position or resume when a new path is produced on a later tick.
            _agent.SetCurrentCommand(null, false);
        }

        /// <summary>
        /// An airborne actor keeps its own position; a grounded one keeps x and z but takes the y
        /// of the ground contact.
        /// </summary>
        internal static Vector3 ResolveGroundedPathPosition(
            Vector3 actorPosition,
            bool isGrounded,
            Vector2 groundPoint)
        {
            if (!isGrounded)
            {
                return actorPosition;
            }

            return new Vector3(actorPosition.x, groundPoint.y, actorPosition.z);
        }
    }
}
