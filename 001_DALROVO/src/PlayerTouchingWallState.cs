/*
 * Base for player states in contact with a wall. It caches the front-wall, ground, Inner and ledge
 * sensors, and on each logic tick leaves the wall for a ledge climb, a landing, the in-air state
 * or a wall jump. These are checked in that order, so the first match wins.
 */
using UnityEngine;

namespace DALROVO
{
    public class PlayerTouchingWallState :PlayerState
    {
        #region Variable

        protected bool isTouchingWall;
        protected bool isGrounded;
        protected bool inner;
        
        protected bool isTouchingLedge;
        protected bool isLedgeGrab;
        #endregion
        protected PlayerTouchingWallState(Player player, PlayerStateMachine stateMachine, string animBoolName, FSMSystem.StateType stateType) : base(player, stateMachine, animBoolName, stateType)
        {
        }
        
        #region Override callback Function

        protected override void DoChecks()
        {
            base.DoChecks();
            // Without collision senses every flag keeps its previous value.
            if (!collisionSenses)
                return;
            
            isTouchingWall = collisionSenses.FrontWall;
            isGrounded = collisionSenses.Ground;
            inner = collisionSenses.Inner;
            isTouchingLedge = collisionSenses.LedgeHorizontal;
            isLedgeGrab = collisionSenses.LedgeGrab;

        }

        public override void LogicUpdate()
        {
            base.LogicUpdate();
            // Ledge climb takes priority: input toward the wall, the horizontal ledge sensor
            // clear, the ledge-grab sensor hit, and no ground or Inner contact.
            if (xInput == movement.FacingDirection && !isTouchingLedge && isLedgeGrab && !isGrounded && !inner)
            {
                stateMachine.ChangeState(player.LedgeClimbState);
                return;
            }

            else if (isGrounded && movement.CurrentVelocity.y < 0.01f)
            {
                
                    stateMachine.ChangeState(player.LandState);
                
            }
            else if (xInput != movement.FacingDirection || !isTouchingLedge || !isTouchingWall)
            {
                stateMachine.ChangeState(player.InAirState);
            }
            else if (jumpInput && !inner && isTouchingLedge && isTouchingWall)
            {
                player.WallJumpState.DetermineWallJumpDirection(isTouchingWall);
                stateMachine.ChangeState(player.WallJumpState);
            }
        }
        #endregion

    }
}
