/*
 * Resolves the landing impact of a ground pound: entry plays the audio, spawns the particle at the
 * ground point, runs one damage check and shakes the camera. canSuperCancel starts false and is
 * opened by the animation action trigger, after which a dash may cancel the landing. When the
 * animation finishes, the state goes to RiseState with no horizontal input or sets isAbilityDone
 * otherwise.
 */
using DALROVO;
using DALROVO.AbilitySystem;
using DALROVO.AssetsSystem;
using DALROVO.FSMSystem;
using DALROVO.Utilities;
using UnityEngine;

public class PlayerGroundPoundLandState : PlayerAbilityState
{
    private bool canSuperCancel;
    public PlayerGroundPoundLandState(Player player, PlayerStateMachine stateMachine, string animBoolName, StateType stateType) : base(player, stateMachine, animBoolName, stateType)
    {
    }

    public override void Enter()
    {
        base.Enter();
        canSuperCancel = false;
        if (PlayerState.playerData.GroundPoundLandAudio)
        {
            AudioManager.Instance.PlayRandomSFXAudio(PlayerState.playerData.GroundPoundLandAudio);
        }

        if (PlayerState.playerData.GroundPoundLandParticle)
        {
            AssetsManager.Spawn(PlayerState.playerData.GroundPoundLandParticle,
                collisionSenses.GroundMid + Vector3.back * 0.3f, PoolType.PlayerParticles);
        }

        // The damage is dealt once on entry, built from GPDamageInfo with the ground pound
        // base-damage and damage-vector parameters.
        var damageInfo = player.GetPlayerActionDamageInfo(PlayerState.playerData.GPDamageInfo, PlayerParamType.GroundPoundBaseDamage, PlayerParamType.GroundPoundDamageVector);
        damageInfo.CheckHitsAndDamage(damageInfo, core);
        EffectManager.Shake(PlayerState.playerData.GPShake, player.transform.position, Vector3.down);
    }

    public override void LogicUpdate()
    {
        base.LogicUpdate();
        // CanDash enters the dash state itself on success, so the landing logic stops for this
        // frame.
        if (canSuperCancel && player.DashState.CanDash())
        {
            return;
        }

        if (isAnimationFinished)
        {
            if (xInput == 0)
            {
                stateMachine.ChangeState(player.RiseState);
            }
            else
            {
                isAbilityDone = true;
            }
        }
    }

    public override void AnimationActionTrigger()
    {
        canSuperCancel = true;
    }
}
