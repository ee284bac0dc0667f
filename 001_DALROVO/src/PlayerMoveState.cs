/*
 * Runs the player on the ground. Entering faces the input direction and fires the turn trigger
 * when a flip was needed. Each physics step accelerates along the player data curve until 90% of
 * moveVelocity, then holds full speed and scales the animation speed by MovementVector; Exit
 * resets the animation speed. Input that differs from the facing, including none, goes to brake,
 * and down input goes to slide.
 */
using DALROVO;
using DALROVO.FSMSystem;
using UnityEngine;

public class PlayerMoveState : PlayerGroundedState
{
    private float accelerate;
    public PlayerMoveState(Player player, PlayerStateMachine stateMachine, string animBoolName, StateType stateType) : base(player, stateMachine, animBoolName, stateType)
    {
    }

    public override void Enter()
    {
        base.Enter();
        CheckTurn();
    }

    public override void Exit()
    {
        base.Exit();
        core.SetAnimSpeed();
    }

    private void CheckTurn()
    {
        if (movement.FacingDirection == xInput)
        {
            return;
        }

        movement.CheckIfShouldFlip(xInput);
        player.Anim.SetTrigger(Turn);
    }

    public override void LogicUpdate()
    {
        base.LogicUpdate();
        if (isExitingState)
        {
            return;
        }
        // Letting go of input (xInput 0) also fails this check and brakes.
        if (xInput != movement.FacingDirection)
        {
            stateMachine.ChangeState(player.BrakeState);
        }
        else if (yInput == -1)
        {
            stateMachine.ChangeState(player.SlideState);
        }
    }

    public override void PhysicsUpdate()
    {
        base.PhysicsUpdate();
        Move();
    }

    private void Move()
    {
        // With moveVelocity 10, speeds under 9 gain 10 × facing × the curve value each step; from
        // 9 up, the speed snaps to exactly 10 × facing.
        if (Mathf.Abs(movement.CurrentVelocity.x) < moveVelocity*0.9f)
        {
            accelerate = movement.Accelerate(startTime, PlayerState.playerData.AccelerationDuration, PlayerState.playerData.accelerationCurve);
            movement.SetVelocityX(movement.CurrentVelocity.x + moveVelocity * movement.FacingDirection * accelerate);
        }
        else
        {
            movement.SetVelocityX(moveVelocity * movement.FacingDirection);
        }

        core.SetAnimSpeed(stats.MovementVector);
    }

    public override void AnimationActionTrigger()
    {
        base.AnimationActionTrigger();
        // Footstep feedback fires on the animation's action event, not on a timer.
        StepFeedBacks();
    }
}
