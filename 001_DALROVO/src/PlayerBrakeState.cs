/*
 * Grounded state that slows horizontal motion along the friction curve from entry. It leaves for
 * Move, Idle or CrouchIdle based on input, the animation ending, or the ledge condition, and Exit
 * zeroes X velocity.
 */
using DALROVO;
using DALROVO.FSMSystem;

using UnityEngine;

public class PlayerBrakeState : PlayerGroundedState
{
    public PlayerBrakeState(Player player, PlayerStateMachine stateMachine, string animBoolName, StateType stateType)
    : base(player, stateMachine, animBoolName, stateType)
    {

    }

    public override void Enter()
    {
		base.Enter();
		
		// Under the same ledge condition LogicUpdate tests, entry goes straight on to Idle.
		if (!isTouchingLedgeVertical && isTouchingLedgeVerticalGround)
			stateMachine.ChangeState(player.IdleState);
    }

    public override void Exit()
    {
        base.Exit();
        movement.SetVelocityX(0);
    }

    public override void LogicUpdate()
    {
        base.LogicUpdate();

        // Transitions are considered only while no dash is available; move beats idle, which beats
        // crouch.
        if (!player.DashState.CanDash())
        {
            if (xInput != 0)
                stateMachine.ChangeState(player.MoveState);
            else if (isAnimationFinished || (!isTouchingLedgeVertical && isTouchingLedgeVerticalGround))
                stateMachine.ChangeState(player.IdleState);
			else if (yInput == -1)
				stateMachine.ChangeState(player.CrouchIdleState);
        }
    }

    public override void PhysicsUpdate()
    {
        base.PhysicsUpdate();
        movement.Brake(startTime, PlayerState.playerData.BrakeDuration, PlayerState.playerData.FrictionCurve);
    }
}
