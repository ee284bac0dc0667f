/*
 * Runs a summon's airborne phase, either a jump or a drop through a one-way platform. OnEnter
 * picks the drop only when drop mode is set and either the navigation command is DropThrough or
 * the summon asks to drop. Otherwise it starts a jump, taking the larger of the smart jump speed
 * and the command's vertical speed. Each navigation traversal is marked executed so the same
 * command is not replayed. Physics updates steer in the air, logic updates detect landing,
 * IsJumpComplete turns true once neither phase is in progress, and OnExit undoes any collision
 * ignore.
 */
using System.Collections;
using UnityEngine;
using DALROVO.FSMSystem;
using DALROVO.CoreSystem;
using UnityEngine.Scripting.APIUpdating;
using DALROVO.PlatformNavigation;

namespace DALROVO.Summon
{
    /// <summary>
    /// 召唤物Jump状态 - 执行跳跃动作和从平台落下
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class SummonJump : StateComponent<SummonJumpData>
    {
        private const float NavigationLandingContactTolerance = 0.1f;

        private SummonComponent summon;
        private Collider2D summonCollider;
        private Collider2D currentPlatformCollider;
        private bool isJumping = false;
        private bool isDropping = false;
        private float jumpStartTime = 0f;
        private Coroutine dropCoroutine;

        protected override void SetReference()
        {
            summon = core.GetCoreComponent<SummonComponent>();
            if (summon == null)
            {
                Debug.LogWarning("[SummonJump] SummonComponent not found!");
            }

            // The collider sits on the root object. Without it drop-through cannot start, and
            // landing checks skip the contact tolerance test.
            summonCollider = core.Root.GetComponent<Collider2D>();
        }

        public override void OnEnter()
        {
            jumpStartTime = StateNow;
            isJumping = false;
            isDropping = false;

            var commandFrame = summon != null ? summon.CurrentNavigationCommandFrame : PlatformNavigationCommandFrame.Empty;
            bool shouldDrop = commandFrame.CommandType == PlatformNavigationCommandType.DropThrough
                || (summon != null && summon.ShouldDropDown());

            if (data.IsDropMode && summon != null && shouldDrop)
            {
                StartDropThrough();
                return;
            }

            StartJump();
        }

        private void StartJump()
        {
            if (summon == null) return;

            var commandFrame = summon.CurrentNavigationCommandFrame;
            bool hasNavigationJumpCommand = commandFrame.CommandType == PlatformNavigationCommandType.Jump;
            // A Jump command whose traversal was already executed starts nothing, leaving
            // isJumping false, so IsJumpComplete reports true at once.
            if (hasNavigationJumpCommand
                && !summon.HasUnexecutedNavigationTraversal(PlatformNavigationCommandType.Jump))
            {
                return;
            }

            isJumping = true;

            float horizontalVelocity = 0f;
            float verticalVelocity = summon.GetSmartJumpVelocity();

            if (hasNavigationJumpCommand)
            {
                // Example: a smart velocity of 8 with a command of 10 gives 10; a command of 6
                // keeps 8.
                verticalVelocity = Mathf.Max(verticalVelocity, commandFrame.JumpVelocityY);
                horizontalVelocity = commandFrame.JumpVelocityX;
            }

            movement.SetVelocityY(verticalVelocity);

            // 仅当有跳跃命令或横向速度足够大时才施加横向速度。
            if (hasNavigationJumpCommand || Mathf.Abs(horizontalVelocity) > NavigationLandingContactTolerance)
            {
                // Without a Jump command horizontalVelocity stays 0, so this is skipped and the
                // current X velocity carries into the jump.
                movement.SetVelocityX(horizontalVelocity);
            }
            summon.OnJump();

            if (hasNavigationJumpCommand)
            {
                summon.MarkNavigationTraversalExecuted(PlatformNavigationCommandType.Jump);
            }
        }

        private void StartDropThrough()
        {
            isDropping = true;

            currentPlatformCollider = GetCurrentOneWayPlatform();

            if (currentPlatformCollider != null && summonCollider != null)
            {
                dropCoroutine = entity.StartCoroutine(DropThroughPlatformCoroutine());
                // Marked executed only after the coroutine starts. A failed lookup clears
                // isDropping, so the state reports complete without moving.
                summon.MarkNavigationTraversalExecuted(PlatformNavigationCommandType.DropThrough);
            }
            else
            {
                Debug.LogWarning("[SummonJump] 无法找到单向平台或召唤物碰撞体");
                isDropping = false;
            }
        }

        private Collider2D GetCurrentOneWayPlatform()
        {
            // Casts 0.5 units down from 0.1 below the summon's position, so only a one-way
            // platform between 0.1 and 0.6 units below counts.
            var hit = Physics2D.Raycast(core.Position + Vector3.down * 0.1f, Vector2.down, 0.5f, CollisionSenses.OneWayPlatformLayer);
            return hit.collider;
        }

        private IEnumerator DropThroughPlatformCoroutine()
        {
            // Ignoring this collider pair lets the summon fall through. The -2 Y speed starts the
            // fall, and collision is restored after DropThroughDuration on the state clock.
            Physics2D.IgnoreCollision(summonCollider, currentPlatformCollider, true);

            movement.SetVelocityY(-2f);
            yield return GameplayClockBinding.WaitForSeconds(StateClock, data.DropThroughDuration);

            if (currentPlatformCollider != null && summonCollider != null)
            {
                Physics2D.IgnoreCollision(summonCollider, currentPlatformCollider, false);
            }

            isDropping = false;
            currentPlatformCollider = null;
            dropCoroutine = null;
        }

        public override void OnLogicUpdate()
        {
            if (summon == null) return;

            // 逻辑帧：落地且超过最短跳跃时长后，标记跳跃完成。
            if (!isDropping && HasCompletedGroundLanding() && StateNow - jumpStartTime > data.MinJumpDuration)
            {
                // Landing needs more than MinJumpDuration since entry, so ground contact right
                // after take-off does not end the jump; during a drop this never runs.
                isJumping = false;
            }
        }

        private bool HasCompletedGroundLanding()
        {
            var groundHit = collisionSenses.Ground;
            // Being off the ground or still rising never counts as landed.
            if (!groundHit || movement.CurrentVelocity.y > 0f)
            {
                return false;
            }

            // Outside a Jump command, any grounded, non-rising contact is a landing. For Jump
            // commands the collider's bottom must lie within 0.1 of the ground hit point; for
            // example, a bottom at 2.05 over ground at 2.0 passes.
            if (summon.CurrentNavigationCommandFrame.CommandType != PlatformNavigationCommandType.Jump
                || summonCollider == null)
            {
                return true;
            }

            float agentBottomY = summonCollider.bounds.min.y;
            return Mathf.Abs(agentBottomY - groundHit.point.y) <= NavigationLandingContactTolerance;
        }

        public override void OnPhysicsUpdate()
        {
            if (summon == null) return;

            if (isDropping)
            {
                // The drop coroutine owns the motion, so physics leaves velocity untouched until
                // it finishes.
                return;
            }

            var commandFrame = summon.CurrentNavigationCommandFrame;
            if (commandFrame.CommandType == PlatformNavigationCommandType.Jump)
            {
                if (isJumping)
                {
                    // Reapplying the command's X speed each physics step keeps horizontal motion
                    // on the planned arc while the jump lasts; once isJumping is false, X is no
                    // longer set here.
                    movement.SetVelocityX(commandFrame.JumpVelocityX);
                    if (summon.HasUnexecutedNavigationTraversal(PlatformNavigationCommandType.Jump))
                    {
                        summon.MarkNavigationTraversalExecuted(PlatformNavigationCommandType.Jump);
                    }
                }

                // Hitting a ceiling while rising zeroes upward speed, so the fall begins at once.
                if (collisionSenses.Ceiling && movement.CurrentVelocity.y > 0)
                {
                    movement.SetVelocityY(0f);
                }
                return;
            }

            if (summon.HasOwner)
            {
                float deltaX = summon.OwnerTransform.position.x - core.Position.x;
                int preferredDirection = deltaX > 0 ? 1 : -1;

                // Facing flips only when the owner is more than 0.5 away horizontally, so an owner
                // nearly straight above or below causes no flip-flopping. A facing that still
                // mismatches means zero X speed.
                if (Mathf.Abs(deltaX) > 0.5f && movement.FacingDirection != preferredDirection)
                {
                    movement.Flip();
                }

                float jumpMoveSpeed = summon.MoveSpeed * summon.AirControlMultiplier;
                if (movement.FacingDirection == preferredDirection)
                {
                    movement.SetVelocityX(jumpMoveSpeed * preferredDirection);
                }
                else
                {
                    movement.SetVelocityX(0f);
                }
            }
            else
            {
                // Without an owner the summon drifts forward at half air-control speed; for
                // example, MoveSpeed 4 with a multiplier of 0.5 gives 1 unit/s.
                float moveSpeed = summon.MoveSpeed * summon.AirControlMultiplier * 0.5f;
                movement.SetVelocityX(moveSpeed * movement.FacingDirection);
            }

            if (collisionSenses.Ceiling && movement.CurrentVelocity.y > 0)
            {
                movement.SetVelocityY(0f);
            }
        }

        public override void OnExit()
        {
            // Stopping the coroutine early skips its own restore, so collision is re-enabled here;
            // otherwise leaving mid-drop would keep the summon passing through that platform.
            if (dropCoroutine != null)
            {
                entity.StopCoroutine(dropCoroutine);
                dropCoroutine = null;
            }

            if (currentPlatformCollider != null && summonCollider != null)
            {
                Physics2D.IgnoreCollision(summonCollider, currentPlatformCollider, false);
            }

            isJumping = false;
            isDropping = false;
            currentPlatformCollider = null;
        }

        /// <summary>
        /// Also true when StartJump bailed out or the drop found no platform, since both leave the
        /// flags false.
        /// </summary>
        public bool IsJumpComplete => !isJumping && !isDropping;
    }
}
