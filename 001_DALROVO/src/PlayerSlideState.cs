/*
 * Runs the slide. Entry sets a horizontal launch speed, lowers the body and hurt colliders, and
 * plays an optional sound and particle. Each physics step brakes along a friction curve. Exits go
 * to dropping through, rising or crouching, depending on input and elapsed slide time. An
 * animation event turns on the slide hitbox.
 */
using DALROVO;
using DALROVO.FSMSystem;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using UnityEngine;

public class PlayerSlideState : PlayerAbilityState
{
    public PlayerSlideState(Player player, PlayerStateMachine stateMachine, string animBoolName, StateType stateType) : base(player, stateMachine, animBoolName, stateType)
    {
    }

    public override void Enter()
    {
        base.Enter();
        player.JumpState.ResetAmountOfJumpsLeft();

        movement.SetVelocityY(0f);
        // Launch speed is the current horizontal speed plus the slide bonus, floored at
        // moveVelocity. With speed -3, bonus 5 and moveVelocity 10, the sum 8 is raised to 10,
        // then signed by facing.
        float startSpeed = Mathf.Abs(movement.CurrentVelocity.x) + player.GetSlideStartVelocity();
        startSpeed = startSpeed < moveVelocity ? moveVelocity : startSpeed;
        movement.SetVelocityX(startSpeed * movement.FacingDirection);
        collisionSenses.SetColliderHeight(playerData.SlideColliderHeight);
        damageReceiver.SetColliderHeight(playerData.SlideDamageColliderHeight);

        if (playerData.SlideAudio)
        {
            AudioManager.Instance.PlaySFXAudio(playerData.SlideAudio);
        }

        if (playerData.SlideParticle)
        {
            AssetsManager.Spawn(playerData.SlideParticle, player.transform);
        }
    }

    public override void LogicUpdate()
    {
        base.LogicUpdate();
        if (isExitingState) return;

        // Dropping through a one-way platform is checked before any other exit.
        if (POBInputManager.HasAutoPilotDropDownIntent && collisionSenses.GroundOneWay)
        {
            stateMachine.ChangeState(player.DownState);
        }
        else
        {
            // Short-circuit order matters: these calls can consume input or start other actions.
            // The ultimate, skill and attack checks only run once the animation has finished.
            if (!player.DashState.CanDash() && !player.JumpState.CanJump() && isAnimationFinished &&
                !player.UltimateState.CanUlt() && !player.SkillState.CanSkill() &&
                !player.PrimaryAttackState.CheckIfCanAttack(false, false) &&
                !player.SecondaryAttackState.CheckIfCanAttack(false, false))
            {
                // Down plus jump on a one-way platform ends the slide early, without waiting for
                // the slide time.
                if (yInput == -1 && jumpInput && collisionSenses.GroundOneWay)
                {
                    stateMachine.ChangeState(player.RiseState);
                }
                else if (StateNow > startTime + player.GetSlideTime())
                {
                    // After the slide time, not holding down rises. Holding down crouches only
                    // once speed falls to 30% of moveVelocity (3 when it is 10); otherwise the
                    // slide continues.
                    if (yInput != -1)
                    {
                        stateMachine.ChangeState(player.RiseState);
                    }
                    else if (Mathf.Abs(movement.CurrentVelocity.x) <= moveVelocity * 0.3f && yInput == -1)
                    {
                        stateMachine.ChangeState(player.CrouchIdleState);
                    }
                }
            }
        }
    }

    public override void PhysicsUpdate()
    {
        base.PhysicsUpdate();
        movement.Brake(startTime, player.GetSlideBrakeTime(), playerData.SlideFrictionCurve);
    }

    public override void AnimationActionTrigger()
    {
        var damageInfo = player.GetPlayerActionDamageInfo(
            playerData.SlideDamageInfo,
            PlayerParamType.SlideBaseDamage,
            PlayerParamType.SlideDamageVector);
        // The same damage info object is passed in both damage slots.
        damageTrigger.EnableCollider(damageInfo, core, damageInfo);
    }
}
