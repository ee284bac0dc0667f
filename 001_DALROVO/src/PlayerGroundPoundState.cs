/*
 * Drives the ground pound fall. Enter stops the body and zeros gravity so the player hangs in
 * place; AnimationFinishTrigger then restores gravity and sets the initial vertical velocity. Each
 * physics step scales the vertical speed, widens the after-image spacing, and switches to the
 * landing state as soon as the player is grounded.
 */
using DALROVO;
using DALROVO.AssetsSystem;
using DALROVO.FSMSystem;
using UnityEngine;

public class PlayerGroundPoundState : PlayerAbilityState
{
    private float distance;
    public PlayerGroundPoundState(Player player, PlayerStateMachine stateMachine, string animBoolName, StateType stateType) : base(player, stateMachine, animBoolName, stateType)
    {
    }

    public override void Enter()
    {
        base.Enter();
        // The spacing is reset from player data on every entry because PhysicsUpdate compounds it.
        distance = PlayerState.playerData.GroundPoundDistBetweenAfterImages;
        movement.SetVelocityZero();
        movement.SetGravityScale(0);

        if (PlayerState.playerData.GroundPoundAudio)
        {
            AudioManager.Instance.PlayRandomSFXAudio(PlayerState.playerData.GroundPoundAudio);
        }
    }

    public override void PhysicsUpdate()
    {
        base.PhysicsUpdate();
        if (isGrounded)
        {
            stateMachine.ChangeState(player.GroundPoundLandState);
        }
        else
        {
            // Spacing compounds by 1 + step; at a 0.02 step it grows 2% per step, so after-images
            // spread out as the fall speeds up.
            distance *= 1 + StateFixedDeltaTime;
            CheckIfShouldPlaceAfterImage(distance);
            var vel = movement.CurrentVelocity.y;
            // Any Y speed under 10, including falling, is multiplied; speeds beyond 80 in either
            // direction are capped at 80.
            if (vel < 10)
            {
                // While hanging the speed is 0 and stays 0; after launch a multiplier of 1.2 turns
                // -10 into -12, and -75 into -90, which the cap holds at -80.
                movement.SetVelocityY(Mathf.Max(movement.CurrentVelocity.y * PlayerState.playerData.GroundPoundVelocityMultiplier, -80));
            }
            else if (vel > 80)
            {
                movement.SetVelocityY(80);
            }
        }
    }

    public override void AnimationFinishTrigger()
    {
        base.AnimationFinishTrigger();
        movement.SetGravityScaleInitial();
        movement.SetVelocityY(PlayerState.playerData.GroundPoundInitialVelocity);
    }
}
