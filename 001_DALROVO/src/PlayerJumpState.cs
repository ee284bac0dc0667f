/*
 * Performs a ground jump or an air jump and tracks how many jumps remain. The count starts at the
 * player's jump amount, drops by one on each Enter and is restored by ResetAmountOfJumpsLeft.
 * Enter sets JumpVelocity, arms aerial attacks on every weapon and tells the in-air state that a
 * jump is under way. LogicUpdate moves on to ledge climb or wall slide, or ends the ability early;
 * PhysicsUpdate steers horizontally and stops the rise at a ceiling. CanJump is the entry gate for
 * other states.
 */
using DALROVO;
using DALROVO.AssetsSystem;
using DALROVO.FSMSystem;
using DALROVO.Utilities;
using DALROVO.Weapons;
using UnityEngine;

public class PlayerJumpState : PlayerAbilityState
{
    private int amountOfJumpsLeft;

    private bool isTouchingWall;
    private bool isTouchingLedge;
    private bool isLedgeGrab;
    private bool isTouchingCeiling;


    public PlayerJumpState(Player player, PlayerStateMachine stateMachine, string animBoolName, StateType stateType) : base(player, stateMachine, animBoolName, stateType)
    {
        amountOfJumpsLeft = player.GetAmountOfJumps();
    }

    protected override void DoChecks()
    {
        base.DoChecks();
        isTouchingWall = collisionSenses.FrontWall;
        isTouchingLedge = collisionSenses.LedgeHorizontal;
        isLedgeGrab = collisionSenses.LedgeGrab;
        isTouchingCeiling = collisionSenses.Ceiling;
    }

    public override void Enter()
    {
        base.Enter();
        POBInputManager.UseActionInput(PlayerInputType.Jump);
        foreach (Weapon weapon in core.Weapons.Values)
        {
            weapon.ActiveAerialAttack();
        }
        amountOfJumpsLeft--;
        player.InAirState.StopCoyoteTime();
        movement.SetVelocityY(PlayerState.playerData.JumpVelocity);
        player.InAirState.SetIsJumping();
        var amountOfJumps = player.GetAmountOfJumps();

        // With 2 jumps, the first jump leaves 1, which is not below 1, so no extra effects; an air
        // jump leaves 0 and gets particles and JumpExtra.
        if (amountOfJumpsLeft < amountOfJumps-1)
        {
            if (PlayerState.playerData.JumpParticles && isGrounded)
            {
                AssetsManager.Spawn(PlayerState.playerData.JumpParticles, player.transform);
            }
            else if (PlayerState.playerData.AirJumpParticles)
            {
                AssetsManager.Spawn(PlayerState.playerData.AirJumpParticles, player.transform);
            }

            player.Anim.SetBool(JumpExtra, true);
        }
    }

    public override void LogicUpdate()
    {
        base.LogicUpdate();

        movement.CheckIfShouldFlip(xInput);

        var amountOfJumps = player.GetAmountOfJumps();

        // The climb is taken when the horizontal ledge ray misses but the grab ray hits, in the
        // air and without inner.
        if (!isTouchingLedge && isLedgeGrab && !isGrounded && !inner)
        {
            stateMachine.ChangeState(player.LedgeClimbState);
            return;
        }

        // The attack checks run only when CanDash declined, because the conditions short-circuit.
        if (!player.DashState.CanDash() && !player.PrimaryAttackState.CheckIfCanAttack(false) &&
            !player.SecondaryAttackState.CheckIfCanAttack(false))
        {
            if (isTouchingWall && isTouchingLedge && xInput == movement.FacingDirection && !inner)
            {
                stateMachine.ChangeState(player.WallSlideState);
            }
            else if (isAnimationFinished || (!jumpInputHold && amountOfJumpsLeft >= amountOfJumps-1))
            {
                isAbilityDone = true;
            }
        }
    }

    public override void PhysicsUpdate()
    {
        base.PhysicsUpdate();
        if (isTouchingCeiling)
        {
            movement.SetVelocityY(0);
            // Hitting the ceiling zeroes gravity as well as vertical speed; the next state's entry
            // restores gravity.
            movement.SetGravityScale(0);
        }

        // Horizontal speed is overwritten every step rather than accelerated.
        movement.SetVelocityX(moveVelocity * xInput);
    }

    public bool CanJump()
    {
        // Enters this state only when jump was pressed and at least one jump remains; the return
        // value tells the caller whether it happened.
        var dashInput = jumpInput && amountOfJumpsLeft > 0;
        if (dashInput)
        {
            stateMachine.ChangeState(this);
        }
        return dashInput;
    }

    public void ResetAmountOfJumpsLeft()
    {
        amountOfJumpsLeft = player.GetAmountOfJumps();
    }

    public void DecreaseAmountOfJumpsLeft()
    {
        amountOfJumpsLeft--;
    }
}
