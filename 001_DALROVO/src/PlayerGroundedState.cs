/*
 * Base for player states standing on the ground. Each check caches the ground and vertical-ledge
 * sensors. Entering restores the jump count and puts the player on the Player layer. Each logic
 * tick decides whether to drop through a one-way platform or fall into the in-air state.
 */
using UnityEngine;

namespace DALROVO
{
    public class PlayerGroundedState : PlayerState
    {
        protected bool isGrounded;
        
        protected bool isTouchingLedgeVertical;
        protected bool isTouchingLedgeVerticalGround;
        /// <summary>
        /// Protected, so only derived grounded states are constructed.
        /// </summary>
        protected PlayerGroundedState(Player player, PlayerStateMachine stateMachine, string animBoolName,FSMSystem.StateType stateType)
            : base(player, stateMachine, animBoolName,stateType)
        {
        }
        protected override void DoChecks()
        {
            base.DoChecks();
            isGrounded = collisionSenses.Ground;
            isTouchingLedgeVertical = collisionSenses.LedgeVertical;
            isTouchingLedgeVerticalGround = collisionSenses.LedgeVerticalGroundMid;
        }

        public override void Enter()
        {
            base.Enter();
            player.JumpState.ResetAmountOfJumpsLeft();
            player.SetLayer(POBLayer.Player);
        }

        public override void LogicUpdate()
        {
            base.LogicUpdate();
            // While core time is frozen, no transition is considered.
            if (IsCoreTimeFrozen)
                return;

            // An auto-pilot drop-down intent drops through a one-way floor, even if an attack or
            // skill could start.
            if (POBInputManager.HasAutoPilotDropDownIntent && collisionSenses.GroundOneWay)
            {
                stateMachine.ChangeState(player.DownState);
                return;
            }

            // Movement transitions are checked only when none of ultimate, skill, primary attack
            // or secondary attack reports it can start.
            if (!player.UltimateState.CanUlt() && !player.SkillState.CanSkill() && 
                !player.PrimaryAttackState.CheckIfCanAttack() && !player.SecondaryAttackState.CheckIfCanAttack())
            {
                // Holding down (yInput -1) while pressing jump on a one-way floor drops through it
                // instead of jumping.
                if (yInput == -1 && jumpInput && collisionSenses.GroundOneWay)
                {
                    stateMachine.ChangeState(player.DownState);
                    return;
                }
                
                if (!player.DashState.CanDash() && !player.JumpState.CanJump() && !isGrounded)
                {
                    // Coyote time is flagged before the switch, so the in-air state still allows a
                    // late jump for the CoyoteTime window after walking off an edge.
                    player.InAirState.StartCoyoteTime();
                    stateMachine.ChangeState(player.InAirState);
                   
                }
            }
        }
    }
}
