/*
 * Airborne player state. DoChecks samples the wall, ledge, ground and Inner sensors each tick and
 * keeps the previous wall contact, so it can notice the tick the player leaves a wall. LogicUpdate
 * checks ledge climb first; the other transitions (jump, wall slide, land, crouch, slide, ground
 * pound, wall jump) are tried in order only when no ultimate, skill, dash or attack can start.
 * PhysicsUpdate expires the two coyote windows, cuts the jump short when the jump button is
 * released, and applies horizontal velocity. Other states set this state's flags through
 * StartCoyoteTime, SetIsJumping and the wall-jump coyote methods before switching to it.
 */
using UnityEngine;

namespace DALROVO
{
    public class PlayerInAirState:PlayerState
    {
        #region Variable

        /// <summary>
        /// Wall contact from the previous tick, compared with the current one to find the tick the
        /// player leaves a wall.
        /// </summary>
        private bool oldIsTouchingWall;
        private bool oldIsTouchingWallBack;
        private bool isTouchingWall;
        private bool isTouchingWallBack;
        private bool isTouchingLedge;
        private bool isLedgeGrab;
        private bool isGrounded;
        private bool coyoteTime;

        private bool wallJumpCoyoteTime;
        private bool isJumping;
        
        private bool inner;
        
        /// <summary>
        /// The StateNow value when the wall-jump coyote window opened.
        /// </summary>
        private float startWallJumpCoyoteTime;

        #endregion

        public PlayerInAirState(Player player, PlayerStateMachine stateMachine, string animBoolName, FSMSystem.StateType stateType) : base(player, stateMachine, animBoolName, stateType)
        {
        }

        #region Override callback Function

        protected override void DoChecks()
        {
            base.DoChecks();
            // Without collision senses every flag keeps its previous value.
            if (collisionSenses)
            {
                oldIsTouchingWall = isTouchingWall;
                oldIsTouchingWallBack = isTouchingWallBack;

                isGrounded = collisionSenses.Ground;
                isTouchingWall = collisionSenses.FrontWall;
                isTouchingWallBack = collisionSenses.BackWall;
                isTouchingLedge = collisionSenses.LedgeHorizontal;

                isLedgeGrab = collisionSenses.LedgeGrab;
                inner = collisionSenses.Inner;
            }

            // On the first tick after both wall contacts end, a wall-jump coyote window opens,
            // unless one is already running.
            if (!wallJumpCoyoteTime && !isTouchingWall && !isTouchingWallBack)
            {
                if (oldIsTouchingWall || oldIsTouchingWallBack)
                {
                    StartWallJumpCoyoteTime();
                }
   
            }
        }
        public override void Exit()
        {
            base.Exit();
            // Cleared so that re-entering the state cannot see stale wall contact and open a
            // wall-jump window without having touched a wall.
            oldIsTouchingWall = false;
            oldIsTouchingWallBack = false;
            
            
            // Horizontal air velocity is applied one last time so the next state starts from the
            // current input speed.
            movement.SetVelocityX(moveVelocity * xInput);
        }

        public override void LogicUpdate()
        {
            base.LogicUpdate();
            if (IsCoreTimeFrozen)
                return;
            
            movement.CheckIfShouldFlip(xInput);
            // Ledge climb needs input toward the facing side, the horizontal ledge sensor clear,
            // the ledge-grab sensor hit, no ground and no Inner contact.
            if (xInput == movement.FacingDirection && !isTouchingLedge && isLedgeGrab && !isGrounded && !inner)
            {
                stateMachine.ChangeState(player.LedgeClimbState);
                return;
            }
      
            if (!player.UltimateState.CanUlt() && !player.SkillState.CanSkill() &&
                !player.DashState.CanDash() && !player.PrimaryAttackState.CheckIfCanAttack(false) && 
                !player.SecondaryAttackState.CheckIfCanAttack(false))
            {
                // Inner contact with any horizontal input switches to the jump state.
                if (inner && xInput != 0)
                {
                    stateMachine.ChangeState(player.JumpState);
                    return;
                }
                // Holding toward a wall that still has the ledge sensor in contact, while
                // airborne, starts a wall slide.
                if (xInput == movement.FacingDirection && isTouchingWall && isTouchingLedge && !isGrounded && !inner)
                {
                    stateMachine.ChangeState(player.WallSlideState);
                    return;
                }
                else if (isGrounded && movement.CurrentVelocity.y < 0.01f && !inner)
                {
               
                    // Holding down on landing gives a slide when pushing toward the facing side,
                    // and a crouch otherwise.
                    if (yInput == -1)
                    {
                        if (xInput == movement.FacingDirection)
                        {
                            stateMachine.ChangeState(player.SlideState);
                            return;
                        }
                        else
                        {
                            stateMachine.ChangeState(player.CrouchIdleState);
                            return;  
                        }
                    }
                    else
                    {
                        stateMachine.ChangeState(player.LandState);
                        return;                    }
                   
                }
                else if (yInput == -1 && jumpInput )
                {
                    stateMachine.ChangeState(player.GroundPoundState);
                    return;

                }
                else if (!player.JumpState.CanJump() && jumpInput && xInput == movement.FacingDirection && 
                         (isTouchingWall || isTouchingWallBack || wallJumpCoyoteTime) && isTouchingLedge && !inner)
                {
                    // The window is consumed so a single wall contact gives at most one late wall
                    // jump.
                    StopWallJumpCoyoteTime();
                    // isTouchingWall is false when only the back wall or the coyote window allowed
                    // the jump, which the wall-jump state uses to choose a direction.
                    player.WallJumpState.DetermineWallJumpDirection(isTouchingWall);
                    stateMachine.ChangeState(player.WallJumpState);
                    return;
                }

            }
           
        }

        public override void PhysicsUpdate()
        {
            base.PhysicsUpdate();
            CheckWallJumpCoyoteTime();
            CheckJumpMultiplier();
            CheckCoyoteTime();
            movement.SetVelocityX(moveVelocity * xInput);
        }
        #endregion
        
        #region Physics Logic

        /// <summary>
        /// Variable jump height: while a jump is flagged and ActionInputs[0] is released, the
        /// vertical speed is multiplied once. For example, speed 10 with a multiplier of 0.5
        /// becomes 5. Reaching the top (speed at or below 0) stops the tracking without a cut.
        /// </summary>
        public void CheckJumpMultiplier()
        {
            if (!isJumping)
                return;
            
            if (!POBInputManager.ActionInputs[0].IsHeld)
            {
                movement.SetVelocityY(movement.CurrentVelocity.y * playerData.VariableJumpHeightMultiplier);
                isJumping = false;
                return;
            }
 
            if (movement.CurrentVelocity.y <= 0)
            {
                isJumping = false;
            }
            
        }
        private void CheckCoyoteTime()
        {
            // The window is measured from startTime, not from a stamp taken in StartCoyoteTime.
            // For example, with CoyoteTime 0.1 and startTime 5, the flag lapses after 5.1 and one
            // jump is removed from the count.
            if (coyoteTime && StateNow > startTime + playerData.CoyoteTime)
            {
                coyoteTime = false;
                player.JumpState.DecreaseAmountOfJumpsLeft();
            }
        }
        
        private void CheckWallJumpCoyoteTime()
        {
            // Same length as the ground coyote window, but measured from the moment wall contact
            // was lost.
            if (wallJumpCoyoteTime && StateNow > startWallJumpCoyoteTime + playerData.CoyoteTime)
                wallJumpCoyoteTime = false;
        }
        #endregion

        #region Define Function

        public void StartWallJumpCoyoteTime()
        {
            wallJumpCoyoteTime = true;
            startWallJumpCoyoteTime = StateNow;
        }

        /// <summary>
        /// Only raises the flag, and CheckCoyoteTime times it from startTime.
        /// </summary>
        public void StartCoyoteTime()
        {
            coyoteTime = true;
        }

        public void StopCoyoteTime()
        {
            coyoteTime = false;
        }
        public void StopWallJumpCoyoteTime()
        {
            wallJumpCoyoteTime = false;
        }

        /// <summary>
        /// Lets CheckJumpMultiplier cut the jump if the button is released while rising.
        /// </summary>
        public void SetIsJumping()
        {
            isJumping = true;
        }
        #endregion
    }
}
