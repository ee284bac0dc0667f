/*
 * Moves the body along a platform-navigation path toward the current target, or toward the player
 * as a fallback. Each logic update projects the target onto the ground, asks the agent for a path,
 * and restores a temporarily ignored one-way platform when it is due. Each physics update carries
 * out the agent's current command frame: walking, jumping, or dropping through a one-way platform.
 * A command revision stored in appliedTraversalRevision makes each jump or drop impulse apply only
 * once per command. Exit and lost targets restore collisions and reset the agent.
 */
using DALROVO.CoreSystem;
using DALROVO.PlatformNavigation;
using UnityEngine;
using TelnoLio.Pathfinding2D;

namespace DALROVO.FSMSystem
{
    public sealed class PlatformPathfindingMovement : StateComponent<PlatformPathfindingMovementData>
    {
        private readonly PlatformNavigationAgent agent = new PlatformNavigationAgent();
        private Collider2D ignoredPlatform;
        /// <summary>
        /// The StateNow time at which the ignored platform's collision is turned back on.
        /// </summary>
        private float restoreDropCollisionAt;
        /// <summary>
        /// -1 means no traversal command has been applied yet. It is reset on entry and exit so the
        /// first command of a new run always fires.
        /// </summary>
        private int appliedTraversalRevision = -1;
        private bool initialized;

        public override void OnEnter()
        {
            initialized = TryInitialize();
            appliedTraversalRevision = -1;
        }

        public override void OnLogicUpdate()
        {
            // This runs before the initialization check so a timed restore is not missed while the
            // agent is unusable.
            RestoreDropCollisionWhenDue();
            if (!initialized)
            {
                initialized = TryInitialize();
            }

            // Without an agent or a target, horizontal motion stops and any pending drop-through
            // is undone at once.
            if (!initialized || !TryResolveTarget(out Vector3 target))
            {
                RestoreDropCollision();
                agent.ResetRuntimeState();
                movement.SetVelocityX(0f);
                return;
            }

            // Paths are planned to a point on a platform, not to a target hanging in the air.
            target = (Vector3)PlatformTargetProjection.ProjectTargetToGround(target, collisionSenses.WhatIsAllPlatform);
            agent.UpdatePath(core.Position, target, collisionSenses.Ground, data.MinPathDistance);
            // If the agent switched to another command mid-drop, the platform is restored early
            // instead of waiting for the timer.
            if (ShouldRestoreDropCollision(agent.CurrentFrame, ignoredPlatform != null))
            {
                RestoreDropCollision();
            }
        }

        public override void OnPhysicsUpdate()
        {
            PlatformNavigationCommandFrame frame = agent.CurrentFrame;
            switch (frame.CommandType)
            {
                case PlatformNavigationCommandType.MoveHorizontal:
                    ExecuteHorizontal(frame, data.MoveSpeed);
                    break;
                case PlatformNavigationCommandType.Jump:
                    ExecuteJump(frame);
                    break;
                // Follow frames are carried out exactly like horizontal moves.
                case PlatformNavigationCommandType.Follow:
                    ExecuteHorizontal(frame, data.MoveSpeed);
                    break;
                case PlatformNavigationCommandType.DropDown:
                    ExecuteDropDown(frame);
                    break;
                default:
                    movement.SetVelocityX(0f);
                    break;
            }
        }

        public override void OnExit()
        {
            RestoreDropCollision();
            agent.ResetRuntimeState();
            appliedTraversalRevision = -1;
            movement.SetVelocityX(0f);
        }

        /// <summary>
        /// The revision check stops a held Jump frame from re-applying the impulse every physics
        /// step while grounded.
        /// </summary>
        internal static bool ShouldApplyTraversalImpulse(PlatformNavigationCommandFrame frame,
            int commandRevision, int appliedRevision, bool isGrounded)
        {
            return frame.CommandType == PlatformNavigationCommandType.Jump
                && isGrounded
                && commandRevision != appliedRevision;
        }

        /// <summary>
        /// Frame velocities of 0.1 or less count as unset. For example, a frame value of 0.05 with
        /// the default fallback yields 14, and a negative fallback yields 0.
        /// </summary>
        internal static float ResolveJumpVelocityY(PlatformNavigationCommandFrame frame, float fallbackVelocity)
        {
            return frame.JumpVelocityY > 0.1f ? frame.JumpVelocityY : Mathf.Max(0f, fallbackVelocity);
        }

        internal static bool ShouldRestoreDropCollision(PlatformNavigationCommandFrame frame, bool isIgnoringPlatform)
        {
            return isIgnoringPlatform && frame.CommandType != PlatformNavigationCommandType.DropDown;
        }

        private bool TryInitialize()
        {
            return core != null && core.Root != null && agent.Initialize(core.Root);
        }

        private bool TryResolveTarget(out Vector3 target)
        {
            // The player is used only when the core has no active target.
            if (core.CurrentTarget && core.CurrentTarget.gameObject.activeInHierarchy)
            {
                target = core.CurrentTarget.position;
                return true;
            }

            if (data.UsePlayerFallback && PersistentSingleton<Player>.Instance)
            {
                target = PersistentSingleton<Player>.Instance.transform.position;
                return true;
            }

            target = default;
            return false;
        }

        private void ExecuteJump(PlatformNavigationCommandFrame frame)
        {
            // The jump fires once, only while grounded and only for a revision not yet applied.
            if (!ShouldApplyTraversalImpulse(frame, agent.CommandRevision, appliedTraversalRevision, collisionSenses.Ground))
            {
                return;
            }

            int direction = ResolveDirection(frame);
            movement.FaceDirection(direction);
            movement.SetVelocityY(ResolveJumpVelocityY(frame, data.FallbackJumpVelocity));
            // A frame x speed of 0.1 or less in magnitude is replaced by the move speed in the
            // resolved direction.
            float horizontalSpeed = Mathf.Abs(frame.JumpVelocityX) > 0.1f
                ? frame.JumpVelocityX
                : ResolveMoveSpeed(data.MoveSpeed) * direction;
            movement.SetVelocityX(horizontalSpeed);
            appliedTraversalRevision = agent.CommandRevision;
        }

        private void ExecuteDropDown(PlatformNavigationCommandFrame frame)
        {
            // Dropping only starts while standing on a one-way platform and once per command
            // revision.
            if (agent.CommandRevision != appliedTraversalRevision && collisionSenses.GroundOneWay)
            {
                // Clears any earlier ignored platform so that only one collision is ignored at a
                // time.
                RestoreDropCollision();
                ignoredPlatform = FindGroundOneWayPlatform();
                // If no platform collider is hit, the revision stays unmarked, so the drop is
                // retried on the next physics update.
                if (ignoredPlatform && collisionSenses.Coll)
                {
                    Physics2D.IgnoreCollision(collisionSenses.Coll, ignoredPlatform, true);
                    restoreDropCollisionAt = StateNow + data.DropThroughDuration;
                    movement.SetVelocityY(data.DropVelocity);
                    appliedTraversalRevision = agent.CommandRevision;
                }
            }

            // Horizontal steering continues during a drop, whether or not the drop started.
            ExecuteHorizontal(frame, data.MoveSpeed);
        }

        private void ExecuteHorizontal(PlatformNavigationCommandFrame frame, float configuredSpeed)
        {
            int direction = ResolveDirection(frame);
            movement.FaceDirection(direction);
            movement.SetVelocityX(ResolveMoveSpeed(configuredSpeed) * direction);
        }

        /// <summary>
        /// Resolution order: the frame's facing, then the side of the frame target beyond a 0.05
        /// dead zone, then the current facing.
        /// </summary>
        private int ResolveDirection(PlatformNavigationCommandFrame frame)
        {
            if (frame.FacingDirection != 0)
            {
                return frame.FacingDirection;
            }

            float delta = frame.Target.x - core.Position.x;
            if (Mathf.Abs(delta) > 0.05f)
            {
                return delta > 0f ? 1 : -1;
            }

            return movement.FacingDirection;
        }

        private float ResolveMoveSpeed(float configuredSpeed)
        {
            // Without stats the configured speed is used as is. The result is never negative.
            float speedModifier = stats != null ? stats.MovementVector : 1f;
            return Mathf.Max(0f, configuredSpeed * speedModifier);
        }

        private Collider2D FindGroundOneWayPlatform()
        {
            // The ray reaches 0.2 beyond the ground check so the platform underfoot is found even
            // at the edge of detection.
            float distance = collisionSenses.GroundCheckDistance + 0.2f;
            var hit = Physics2D.Raycast(collisionSenses.Position, Vector2.down, distance,
                (int)CollisionSenses.OneWayPlatformLayer);
            return hit.collider;
        }

        private void RestoreDropCollisionWhenDue()
        {
            if (ignoredPlatform && StateNow >= restoreDropCollisionAt)
            {
                RestoreDropCollision();
            }
        }

        /// <summary>
        /// The ignored state is always cleared, even when the collider is gone and the collision
        /// call is skipped.
        /// </summary>
        private void RestoreDropCollision()
        {
            if (ignoredPlatform && collisionSenses != null && collisionSenses.Coll)
            {
                Physics2D.IgnoreCollision(collisionSenses.Coll, ignoredPlatform, false);
            }

            ignoredPlatform = null;
            restoreDropCollisionAt = 0f;
        }
    }
}
