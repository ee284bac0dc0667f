/*
 * Grabs a ledge and optionally climbs it. Enter finds the corner from the ledge rays, turns the
 * body kinematic and places the player at the hanging offset below the corner. Climbing can start
 * only after the animation action trigger sets isHanging and there is room above the corner; Exit
 * recomputes the corner, moves the player to the standing offset and restores a dynamic body. The
 * loop also handles leaving on animation end, jumping when inner is set, and dropping down when
 * not climbing.
 */
using DALROVO;
using DALROVO.FSMSystem;
using DALROVO.Utilities;
using UnityEngine;

public class PlayerLedgeClimbState : PlayerAbilityState
{
    private static readonly int ClimbLedge = Animator.StringToHash("climbLedge");
    private Vector2 cornerPos;
    private Vector2 startPos;
    private Vector2 stopPos;
    private Vector2 workspace;

    private bool isHanging;
    private bool isClimbing;

    private bool isTouchingWallLedge;
    public PlayerLedgeClimbState(Player player, PlayerStateMachine stateMachine, string animBoolName, StateType stateType) : base(player, stateMachine, animBoolName, stateType)
    {
    }

    public override void AnimationActionTrigger()
    {
        base.AnimationActionTrigger();
        isHanging = true;
    }

    protected override void DoChecks()
    {
        base.DoChecks();
        isTouchingWallLedge = collisionSenses.LedgeGrab;
    }

    public override void Enter()
    {
        base.Enter();

        movement.SetVelocityZero();

        cornerPos = DetermineCornerPosition();
        // With facing 1, corner (10, 5), startOffset (0.3, 1) and StopOffset (0.5, 0.2), the
        // player hangs at (9.7, 4) and stands at (10.5, 5.2).
        startPos.Set(cornerPos.x - movement.FacingDirection * PlayerState.playerData.startOffset.x, cornerPos.y - PlayerState.playerData.startOffset.y);
        stopPos.Set(cornerPos.x + movement.FacingDirection * PlayerState.playerData.StopOffset.x, cornerPos.y + PlayerState.playerData.StopOffset.y);
        // A kinematic body is not pulled by gravity, so the player stays at startPos while
        // hanging.
        movement.SetBodyType(RigidbodyType2D.Kinematic);
        player.transform.position = startPos;
        collisionSenses.RefreshRayRanges();
    }

    public override void Exit()
    {
        base.Exit();
        movement.SetBodyType(RigidbodyType2D.Dynamic);
        isHanging = false;

        if (isClimbing)
        {
            // The corner is found again from the current rays instead of reusing the Enter value,
            // and the player is placed there only when a climb happened.
            cornerPos = DetermineCornerPosition();
            stopPos.Set(cornerPos.x + movement.FacingDirection * PlayerState.playerData.StopOffset.x, cornerPos.y + PlayerState.playerData.StopOffset.y);
            player.transform.position = stopPos;
            collisionSenses.RefreshRayRanges();
            isClimbing = false;
            POBInputManager.UseActionInput(PlayerInputType.Jump);
        }
    }

    public override void LogicUpdate()
    {
        base.LogicUpdate();
        if (xInput == movement.FacingDirection || yInput == 1 || jumpInput)
        {
            // Needs the hang trigger, no climb already in progress, and free space above the
            // corner.
            if (isHanging && !isClimbing && CheckForSpace())
            {
                isClimbing = true;
                player.Anim.SetTrigger(ClimbLedge);
                SetStateDodge(true);
                return;
            }
        }
        // Losing the grab (unless inner) or finishing the animation leaves to move or idle; this
        // runs before the drop check.
        if (isAnimationFinished || (!isTouchingWallLedge && !inner))
        {
            if (xInput == movement.FacingDirection)
            {
                stateMachine.ChangeState(player.MoveState);
            }
            else
            {
                stateMachine.ChangeState(player.IdleState);
            }
            return;
        }

        if (inner)
        {
            if (xInput != 0 || yInput == 1 || jumpInput)
            {
                stateMachine.ChangeState(player.JumpState);
                return;
            }
        }

        if (yInput == -1 || xInput == -movement.FacingDirection)
        {
            // Once a climb has started, down or away input cannot drop the player.
            if (!isClimbing)
            {
                isAbilityDone = true;
            }
        }
    }

    private bool CheckForSpace()
    {
        // Casts up from 0.1 above the corner and 0.015 past it, for the collider's height; any
        // platform hit means no room to stand.
        var hit =
            PhysicUtilities.RayHit(cornerPos + Vector2.up * 0.1f + Vector2.right * (movement.FacingDirection * 0.015f),
                Vector2.up,
                collisionSenses.Coll.size.y, collisionSenses.WhatIsAllPlatform);

        return !hit;
    }

    private Vector2 DetermineCornerPosition()
    {
        var xHit = collisionSenses.LedgeGrab;
        var xDist = xHit.distance;
        workspace.Set((xDist + 0.015f) * movement.FacingDirection, 0f);

        // Casts down from a point pushed xDist + 0.015 past the wall, far enough to reach the
        // player's origin height plus 0.015.
        var yHit = PhysicUtilities.RayHit((Vector2)collisionSenses.LedgeCheckHorizontal + workspace, Vector2.down, collisionSenses.LedgeCheckHorizontal.y - player.transform.position.y + 0.015f,
            collisionSenses.WhatIsAllPlatform);
        var yDist = yHit.distance;

        // The corner's x is the grab check x plus the wall distance; its y is the check height
        // minus the drop. Example: check y 6 and drop 0.4 give 5.6.
        workspace.Set(collisionSenses.LedgeGrabCheck.x + xDist * movement.FacingDirection, collisionSenses.LedgeCheckHorizontal.y - yDist);
        return workspace;
    }
}
