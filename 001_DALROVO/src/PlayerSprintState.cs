/*
 * Runs a sprint that drains a stat over time, holds a fixed horizontal speed under its own gravity
 * scale, and refuses to gain height. Gravity is swapped on entry and restored on exit. Each
 * physics step sets the speed, shortens it before walls, removes upward velocity and places
 * afterimages by distance.
 */
using DALROVO;
using DALROVO.CoreSystem;
using DALROVO.FSMSystem;

public class PlayerSprintState : PlayerAbilityState
{
    public PlayerSprintState(Player player, PlayerStateMachine stateMachine, string animBoolName,StateType stateType) : base(player, stateMachine, animBoolName, stateType)
    {
    }

    public override void Enter()
    {
        base.Enter();
        movement.SetGravityScale(playerData.SprintGravity);
    }

    public override void Exit()
    {
        base.Exit();
        movement.SetGravityScaleInitial();
    }

    public override void LogicUpdate()
    {
        base.LogicUpdate();
        if (isExitingState) return;
        var input = POBInputManager.ActionInputs[1];
        var isHeld = input.IsHeld;

        if (isGrounded)
        {
            player.JumpState.ResetAmountOfJumpsLeft();
        }

        // The cost is a per-second rate scaled by this state's frame time.
        stats.DecreaseCurrent(StatType.Poise, player.GetSprintStaminaCost() * StateDeltaTime);
        // Exit checks run only when neither attack can start this frame.
        if (!player.PrimaryAttackState.CheckIfCanAttack(false, false) &&
            !player.SecondaryAttackState.CheckIfCanAttack(false, false))
        {
            // If Stamina is null, the lifted comparison is false, so only release or down input
            // ends the sprint.
            if (stats.Stamina?.CurrentValue < 1 || !isHeld || yInput == -1)
            {
                isAbilityDone = true;
            }
            else
            {
                // Only the call's effect matters here; its result is discarded.
                player.JumpState.CanJump();
            }
        }

        movement.CheckIfShouldFlip(xInput);
    }

    public override void PhysicsUpdate()
    {
        base.PhysicsUpdate();
        movement.SetVelocityX(playerData.SprintVelocity * movement.FacingDirection * stats.MovementVector);
        ClampSprintVelocityBeforeWall();
        ClampSprintPositiveYVelocity();
        CheckIfShouldPlaceAfterImage(playerData.SprintDistBetweenAfterImages);
    }

    private void ClampSprintVelocityBeforeWall()
    {
        if (collisionSenses == null || collisionSenses.Coll == null) return;
        movement.ClampHorizontalVelocityBySweep(
            collisionSenses.Coll,
            collisionSenses.WhatIsAllPlatform);
    }

    private void ClampSprintPositiveYVelocity()
    {
        // Velocity is re-read from the rigidbody so the check sees the body's actual velocity, not
        // the cached value.
        movement.SyncVelocityFromRB();
        if (movement.CurrentVelocity.y <= 0f) return;
        movement.SetVelocityY(0f);
    }

    public bool CanSprint()
    {
        var input = POBInputManager.ActionInputs[1];
        // Same stamina floor of 1 that ends a running sprint.
        return input.IsHeld && stats.Stamina.CurrentValue >= 1;
    }
}
