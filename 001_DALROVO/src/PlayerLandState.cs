/*
 * Handles touching down. Entry plays step feedback and spawns either still-landing or
 * moving-landing particles. Each frame, unless a dash takes over, the first matching rule sends
 * the player to brake, move or idle, so their order decides the outcome.
 */
using DALROVO;
using DALROVO.AssetsSystem;
using DALROVO.FSMSystem;
using UnityEngine;

public class PlayerLandState : PlayerGroundedState
{
    public PlayerLandState(Player player, PlayerStateMachine stateMachine, string animBoolName, StateType stateType) : base(player, stateMachine, animBoolName, stateType)
    {
    }

    public override void Enter()
    {
        base.Enter();
        StepFeedBacks();
        // The still particles need an exact x speed of 0; any drift selects the directional
        // particles.
        if (PlayerState.playerData.LandParticles && movement.CurrentVelocity.x == 0)
        {
            AssetsManager.Spawn(PlayerState.playerData.LandParticles,
                collisionSenses.GroundMid, PoolType.PlayerParticles);
        }
        else if (PlayerState.playerData.LandXParticles)
        {
            AssetsManager.SpawnWithYFlip(PlayerState.playerData.LandXParticles,
                collisionSenses.GroundMid, movement.FacingDirection, PoolType.PlayerParticles);
        }
    }

    public override void LogicUpdate()
    {
        base.LogicUpdate();
        if (isExitingState)
        {
            return;
        }

        if (!player.DashState.CanDash())
        {
            // Sliding at speed 3 with no input brakes; below speed 1 with input matching the
            // facing moves on; without input the state waits for the animation to go idle.
            if (Mathf.Abs(movement.CurrentVelocity.x) > 1 && xInput == 0)
            {
                stateMachine.ChangeState(player.BrakeState);
            }
            else if ((Mathf.Abs(movement.CurrentVelocity.x) < 1 || isAnimationFinished) && xInput == movement.FacingDirection)
            {
                stateMachine.ChangeState(player.MoveState);
            }
            else if (isAnimationFinished)
            {
                stateMachine.ChangeState(player.IdleState);
            }
            else if (xInput == -movement.FacingDirection || (!isTouchingLedgeVertical &&
                                                             isTouchingLedgeVerticalGround && xInput == 0))
            {
                stateMachine.ChangeState(player.IdleState);
            }
        }
    }
}
