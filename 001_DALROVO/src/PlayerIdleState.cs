/*
 * Holds the player still on the ground. Horizontal speed is zeroed on entry and on each physics
 * step, and input moves the player on to the move or crouch-idle state. On entry, a player
 * standing past a ledge edge is pulled back onto it and the idleLedge animator bool is set; the
 * bool is cleared on exit or when the animation finishes. The animation action trigger swaps the
 * Idle override clip for a random one.
 */
using DALROVO;
using DALROVO.FSMSystem;
using UnityEngine;

public class PlayerIdleState : PlayerGroundedState
{
    private static readonly int IdleLedge = Animator.StringToHash("idleLedge");
    private Vector2 workSpace;
    public PlayerIdleState(Player player, PlayerStateMachine stateMachine, string animBoolName, StateType stateType) : base(player, stateMachine, animBoolName, stateType)
    {
    }

    public override void Enter()
    {
        base.Enter();
        movement.SetVelocityX(0);
        CheckPos();
    }

    public override void Exit()
    {
        base.Exit();
        player.Anim.SetBool(IdleLedge, false);
    }

    public override void LogicUpdate()
    {
        base.LogicUpdate();
        if (isExitingState)
        {
            return;
        }
        if (xInput != 0)
        {
            stateMachine.ChangeState(player.MoveState);
        }
        else if (yInput == -1)
        {
            stateMachine.ChangeState(player.CrouchIdleState);
        }
    }

    public override void PhysicsUpdate()
    {
        base.PhysicsUpdate();
        movement.SetVelocityX(0);
    }

    private void CheckPos()
    {
        // Acts only when the vertical ledge check misses while the ground check below it still
        // hits.
        if (isTouchingLedgeVertical || !isTouchingLedgeVerticalGround)
        {
            return;
        }
        player.Anim.SetBool(IdleLedge, true);
        // Shifts against the facing by the hit distance plus 0.02: facing 1 with distance 0.3
        // moves x by -0.32.
        var workSpace = (collisionSenses.GroundLedge.distance + 0.02f) * movement.FacingDirection;
        player.transform.position += workSpace * Vector3.left;
        // The rays are refreshed after the transform moves so later checks start from the new
        // position.
        collisionSenses.RefreshRayRanges();
    }

    public override void AnimationFinishTrigger()
    {
        base.AnimationFinishTrigger();
        player.Anim.SetBool(IdleLedge, false);
    }

    public override void AnimationActionTrigger()
    {
        base.AnimationActionTrigger();
        if (PlayerState.playerData.RandomIdleAnimation.Length == 0)
        {
            return;
        }

        // The integer Range excludes its upper bound, so any index of the array can be chosen.
        var idx = Random.Range(0, PlayerState.playerData.RandomIdleAnimation.Length);
        core.OverrideAnim["Idle"] = PlayerState.playerData.RandomIdleAnimation[idx];
    }
}
