/*
 * Runs a forward or back dash as a timed state. Enter lowers Poise by the dash cost, takes
 * duration and speed from player parameters (with the player data values as the second argument),
 * launches the body and starts a glow tween lasting half the dash. Each physics step brakes the
 * velocity along a curve, stops the sweep short of walls, strips upward speed, places after-images
 * and hands off to the dodge state when the parry sense hits a qualifying entity. When time runs
 * out it goes to sprint or sets isAbilityDone. Other states call CanDash, which enters this state
 * itself or reports the refusal.
 */
using DG.Tweening;
using DALROVO;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.FSMSystem;
using DALROVO.POBUtilities;
using DALROVO.Utilities;
using UnityEngine;

public class PlayerDashState : PlayerAbilityState
{
    /// <summary>
    /// Set on every Enter; CanDash also uses it as a cooldown measured from the last entry's
    /// startTime.
    /// </summary>
    private float dashTime;
    private float dashElapsed;
    private float dashVelocity;

    /// <summary>
    /// Cleared only in Exit, so a SetBackDash call made before entry carries into the next Enter.
    /// </summary>
    private bool isBackDash;

    private Tweener colorTween;
    /// <summary>
    /// lastHitTransform and cachedParryComponent are cleared on each Enter so the next dash looks
    /// the component up again.
    /// </summary>
    private Transform lastHitTransform;
    private ParryComponent cachedParryComponent;

    public PlayerDashState(Player player, PlayerStateMachine stateMachine, string animBoolName, StateType stateType) : base(player, stateMachine, animBoolName, stateType)
    {
    }

    public override void Enter()
    {
        SetStateDodge(true);
        lastHitTransform = null;
        cachedParryComponent = null;
        base.Enter();
        // Flipping happens before the particles and velocity below, which all read
        // FacingDirection.
        movement.CheckIfShouldFlip(xInput);

        POBInputManager.UseActionInput(PlayerInputType.Dash);

        // Any horizontal input forces a forward dash; only a tap with xInput 0 can become a back
        // dash, and only under the Backward setting.
        if (xInput == 0 && SettingPanel.TapDashDir == TapDashDirection.Backward)
        {
            SetBackDash();
        }

        var dashCost = player.GetPlayerParam(PlayerParamType.DashCost, PlayerState.playerData.DashStamina);
        stats.DecreaseCurrent(StatType.Poise, dashCost);
        // Only the ground particles are mirrored for a back dash; the air particles always use the
        // facing direction.
        var dir = isBackDash ? -1 : 1;
        if (PlayerState.playerData.DashGroundParticles && isGrounded)
        {
            AssetsManager.SpawnWithYFlip(PlayerState.playerData.DashGroundParticles, collisionSenses.GroundMid, dir * movement.FacingDirection, PoolType.PlayerParticles);
        }
        else if (PlayerState.playerData.DashAirParticles)
        {
            AssetsManager.SpawnWithYFlip(PlayerState.playerData.DashAirParticles, collisionSenses.GroundMid, movement.FacingDirection, PoolType.PlayerParticles);
        }

        if (PlayerState.playerData.DashAudio)
        {
            AudioManager.Instance.PlaySFXAudio(PlayerState.playerData.DashAudio);
        }

        var safeDashTime = isBackDash ? PlayerState.playerData.BackDashTime : PlayerState.playerData.DashTime;
        var safeDashVelocity = isBackDash ? PlayerState.playerData.BackDashVelocity : PlayerState.playerData.DashVelocity;
        // Back and forward dashes read separate parameter types, each with its own player data
        // value.
        dashTime = isBackDash
            ? player.GetPlayerParam(PlayerParamType.BackDashTime, safeDashTime)
            : player.GetPlayerParam(PlayerParamType.DashTime, safeDashTime);
        dashElapsed = 0f;
        // The chosen speed is scaled by MovementVector; a speed of 20 with MovementVector 0.5
        // gives 10.
        dashVelocity = (isBackDash
            ? player.GetPlayerParam(PlayerParamType.BackDashVelocity, safeDashVelocity)
            : player.GetPlayerParam(PlayerParamType.DashVelocity, safeDashVelocity))
                       * stats.MovementVector;

        movement.SetGravityScale(PlayerState.playerData.DashGravity);

        movement.SetVelocity(dashVelocity, PlayerState.playerData.DashDirection, movement.FacingDirection);

        // Fades the glow from white to DashColor over dashTime / 2; Exit plays the same tween
        // backwards.
        colorTween = MaterialUtilities.StartColorTween(ref colorTween, core.RootRenderer, core.RootPropBlock, ShaderID.GlowColor, Color.white, PlayerState.playerData.DashColor, dashTime / 2f, true);
    }

    public override void Exit()
    {
        base.Exit();
        // Leaving the dash for any state strips upward speed once more, then resets the flag so
        // the next dash starts forward.
        ClampDashPositiveYVelocity();
        isBackDash = false;
        colorTween.PlayBackwards();
    }

    public override void PhysicsUpdate()
    {
        base.PhysicsUpdate();
        // While core time is frozen, elapsed time does not grow, so the dash is paused rather than
        // shortened.
        if (IsCoreTimeFrozen)
        {
            return;
        }

        dashElapsed += StateFixedDeltaTime;
        // With dashTime 0.25 and a 0.02 step, step 12 reaches 0.24 and keeps braking; step 13
        // reaches 0.26 and ends the dash.
        if (dashElapsed >= dashTime)
        {
            // Sprint follows only a forward dash with horizontal input still held; otherwise only
            // isAbilityDone is set.
            if (player.SprintState.CanSprint() && !isBackDash && xInput != 0)
            {
                stateMachine.ChangeState(player.SprintState);
            }
            else
            {
                isAbilityDone = true;
            }
        }
        else
        {
            // The clamps run after braking so they act on the braked velocity; CheckDodge runs
            // last because it may change state.
            movement.BrakeByElapsed(dashElapsed, dashTime, PlayerState.playerData.DashCurve);
            ClampDashVelocityBeforeWall();
            ClampDashPositiveYVelocity();
            CheckIfShouldPlaceAfterImage(PlayerState.playerData.DashDistBetweenAfterImages);
            CheckDodge();
        }
    }

    private void ClampDashVelocityBeforeWall()
    {
        // Without collision senses or a collider, the wall sweep is skipped and the dash can keep
        // its full speed.
        if (!collisionSenses || !collisionSenses.Coll)
        {
            return;
        }

        movement.ClampHorizontalVelocityBySweep(collisionSenses.Coll, collisionSenses.WhatIsAllPlatform);
    }

    /// <summary>
    /// 대시 방향이 상승(+Y) 요소를 허용하지 않으면, 누적된 상승 속도를 잘라낸다.
    /// </summary>
    private void ClampDashPositiveYVelocity()
    {
        if (PlayerState.playerData.DashDirection.y > 0f)
        {
            return;
        }

        // 단일 SyncVelocityFromRB 호출로 최신 rb 속도 획득 후 조건 체크.
        movement.SyncVelocityFromRB();
        // Only upward speed is cut; falling speed is kept.
        if (movement.CurrentVelocity.y <= 0f)
        {
            return;
        }

        movement.SetVelocityY(0f);
    }

    private void CheckDodge()
    {
        var rch = collisionSenses.Parry;
        if (rch)
        {
            // 히트 대상이 바뀌었을 때만 GetComponentInChildren 호출
            if (rch.transform != lastHitTransform)
            {
                lastHitTransform = rch.transform;
                cachedParryComponent = rch.transform.GetComponentInChildren<ParryComponent>();
            }

            var pc = cachedParryComponent;
            if (pc)
            {
                if (!pc.Core)
                {
                    Debug.LogWarning("no core on " + rch.transform.name);
                    return;
                }
            }
            else
            {
                Debug.LogWarning("no parry component on " + rch.transform.name);
                return;
            }

            var type = pc.Core.EntityType;
            // Enemies, bosses, traps and dummies always qualify; other entity types qualify only
            // when HitAll is set.
            if (type is EntityType.Enemy or EntityType.BossEnemy or EntityType.Trap or EntityType.Dummy || pc.HitAll)
            {
                // A forward dash turns around before the dodge, so the dodge state reads the
                // flipped facing; a back dash keeps its facing.
                if (!isBackDash)
                {
                    movement.Flip();
                }

                // The target core is stored before the state change so it is already set when the
                // dodge state enters.
                core.SetTargetCore(pc.Core);
                stateMachine.ChangeState(player.DodgeState);
            }
        }
    }

    public bool CanDash()
    {
        // Acts only while action input slot 1 is pressed and the player is not already in this
        // state.
        if (POBInputManager.ActionInputs[1].IsPressed && stateMachine.CurrentState != this)
        {
            if (IsCoreTimeFrozen)
            {
                return false;
            }

            var cost = player.GetPlayerParam(PlayerParamType.DashCost, PlayerState.playerData.DashStamina);
            // A null Stamina makes both comparisons false, so the dash is refused without the
            // stamina alert; the last term blocks a new dash until dashTime has passed since the
            // previous entry.
            if (stats.Stamina?.CurrentValue >= cost && !stats.IsBreak && StateNow > startTime + dashTime)
            {
                stateMachine.ChangeState(this);
                return true;
            }

            if (stats.Stamina?.CurrentValue < cost)
            {
                LocalizationUtilities.ShowAlertFromUITable("DashDenyStamina");
            }

            // Both alerts can show on the same press.
            if (stats.IsBreak)
            {
                LocalizationUtilities.ShowAlertFromUITable("DashDenyBreak");
            }

            POBInputManager.UseActionInput(PlayerInputType.Dash);
            POBInputManager.UseActionInput(PlayerInputType.Jump);
            // 대시 거부는 HUD의 기력 게이지/현재 기력/기력 수치를 흔든다.
            MonoSingleton<POBHUDManager>.Instance?.DashDenied();
        }

        return false;
    }

    public void SetBackDash()
    {
        // Also fires the BackDash animator trigger, so the animation switches even when called
        // from Enter.
        isBackDash = true;
        player.Anim.SetTrigger(BackDash);
    }
}
