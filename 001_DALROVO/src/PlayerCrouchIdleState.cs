/*
 * Grounded crouch state: on entry both colliders shrink to the crouch heights, and every physics
 * tick brakes along the friction curve.
 */
using DALROVO;
using DALROVO.FSMSystem;

using UnityEngine;

public class PlayerCrouchIdleState : PlayerGroundedState
{
    public PlayerCrouchIdleState(Player player, PlayerStateMachine stateMachine, string animBoolName, StateType stateType)
        : base(player, stateMachine, animBoolName, stateType)
    {
    }

	public override void Enter()
	{
		base.Enter();
		
		collisionSenses.SetColliderHeight(PlayerState.playerData.CrouchColliderHeight);
		damageReceiver.SetColliderHeight(PlayerState.playerData.CrouchDamageColliderHeight);
	}

    public override void LogicUpdate()
    {
        base.LogicUpdate();

        // Releasing down or pressing any horizontal direction hands off to RiseState.
        if (yInput != -1 || xInput != 0)
        {
            stateMachine.ChangeState(player.RiseState);
        }

    }

    public override void PhysicsUpdate()
    {
        base.PhysicsUpdate();

        movement.Brake(startTime, PlayerState.playerData.BrakeDuration, PlayerState.playerData.FrictionCurve);
    }
}
