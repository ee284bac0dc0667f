/*
 * Runs the dodge that the dash state enters when its parry sense finds a target. Entry resets the
 * jump count, restores Poise, pushes the player opposite its facing, and slows four time domains
 * under one token while the animator runs on unscaled time. LogicUpdate lets a primary or
 * secondary attack cut in during the counter window, and otherwise ends the dodge once the
 * animation has finished, DodgeTime has passed and no dash, jump or skill has taken over. A
 * coroutine on the global clock completes the ability after DodgeTime / DodgeTimescale if the
 * state is still current. Exit stops that coroutine, zeros horizontal speed, clears the slow and
 * restores normal animator time.
 */
using System.Collections;
using DALROVO;
using DALROVO.CoreSystem;
using DALROVO.FSMSystem;
using DALROVO.POBUtilities;
using DALROVO.Utilities;
using UnityEngine;

public class PlayerDodgeState : PlayerAbilityState
{
    /// <summary>
    /// The deadline uses this global clock and not state time, which the domain slow affects.
    /// </summary>
    private static readonly IGameplayClock DodgeSafetyClock = GameplayClock.Global;
    private static readonly TimeDomain[] DodgeSlowDomains =
    {
        TimeDomain.Player,
        TimeDomain.Enemy,
        TimeDomain.Projectile,
        TimeDomain.Environment
    };

    private Transform target;
    private Coroutine dodgeSafetyCoroutine;
    /// <summary>
    /// The same object is passed to every set and clear call, so the modifiers placed here can be
    /// matched when they are removed.
    /// </summary>
    private readonly object dodgeSlowToken = new();

    public PlayerDodgeState(Player player, PlayerStateMachine stateMachine, string animBoolName, StateType stateType) : base(player, stateMachine, animBoolName, stateType)
    {
    }

    public override void Enter()
    {
        base.Enter();
        ResetAfterImagePosition();

        player.JumpState.ResetAmountOfJumpsLeft();

        SetStateDodge(true);

        // 회피는 회피 기력을 회복한다.
        stats.IncreaseCurrent(StatType.Poise, PlayerState.playerData.DodgeRecoveryStamina, false);

        movement.SetVelocity(PlayerState.playerData.DodgeVelocity, PlayerState.playerData.DodgeDirection, -movement.FacingDirection);

        if (PlayerState.playerData.DodgeAudio)
        {
            AudioManager.Instance.PlaySFXAudio(PlayerState.playerData.DodgeAudio);
        }

        EffectManager.Instance?.Dodge();
        player.Anim.updateMode = AnimatorUpdateMode.UnscaledTime; // 슬로우모션 중에도 애니메이션이 재생되도록
        ApplyDodgeSlow(PlayerState.playerData.DodgeTimescale);
        StartDodgeSafetyWatchdog();
    }

    public override void Exit()
    {
        // Stopped first so the coroutine cannot complete the ability during the exit.
        StopDodgeSafetyWatchdog();
        base.Exit();
        movement.SetVelocityX(0);
        ClearDodgeSlow();
        player.Anim.updateMode = AnimatorUpdateMode.Normal;
    }

    private void ApplyDodgeSlow(float speed)
    {
        // Without a time system nothing was slowed, so there is also nothing to clear.
        if (!POBTimeSystem.Instance)
        {
            return;
        }

        foreach (var domain in DodgeSlowDomains)
        {
            POBTimeSystem.Instance.SetDomainSpeedModifier(dodgeSlowToken, domain, speed);
        }
    }

    private void ClearDodgeSlow()
    {
        if (!POBTimeSystem.Instance)
        {
            return;
        }

        foreach (var domain in DodgeSlowDomains)
        {
            POBTimeSystem.Instance.ClearDomainSpeedModifier(dodgeSlowToken, domain);
        }
    }

    public override void LogicUpdate()
    {
        base.LogicUpdate();
        // A true result means an attack check passed and the counter has turned the player; the
        // rest of the frame is skipped.
        if (!IsCoreTimeFrozen && IsCounterWindowOpen() && TryCounterAttack())
        {
            return;
        }
        if (IsCoreTimeFrozen) return;

        if (!isAnimationFinished) return;
        // The checks short-circuit in order; CanDash and CanJump change state themselves when they
        // succeed, so a successful dash skips the jump and skill checks. Mathf.Max treats a
        // negative DodgeTime as zero.
        if (!player.DashState.CanDash() &&
            !player.JumpState.CanJump() &&
            !player.SkillState.CanSkill() &&
            StateNow >= startTime + Mathf.Max(0f, PlayerState.playerData.DodgeTime))
        {
            CompleteAbility();
            return;
        }
    }

    private void StartDodgeSafetyWatchdog()
    {
        // Re-entering the dodge replaces any watchdog still running from a previous entry.
        StopDodgeSafetyWatchdog();
        var deadline = DodgeSafetyClock.Now + GetDodgeSafetyTimeoutDuration(
            PlayerState.playerData.DodgeTime,
            PlayerState.playerData.DodgeTimescale);
        dodgeSafetyCoroutine = player.StartCoroutine(DodgeSafetyWatchdog(deadline));
    }

    /// <summary>
    /// Waits at least one frame, and keeps waiting past the deadline while the clock's effective
    /// time scale is zero or less, so a pause cannot end the dodge.
    /// </summary>
    private IEnumerator DodgeSafetyWatchdog(float deadline)
    {
        do
        {
            yield return null;
        }
        while (DodgeSafetyClock.EffectiveTimeScale <= 0f || DodgeSafetyClock.Now < deadline);

        dodgeSafetyCoroutine = null;
        // If another state took over in the meantime, nothing is completed.
        if (stateMachine.CurrentState == this)
        {
            CompleteAbility();
        }
    }

    private void StopDodgeSafetyWatchdog()
    {
        if (dodgeSafetyCoroutine == null)
        {
            return;
        }

        player.StopCoroutine(dodgeSafetyCoroutine);
        dodgeSafetyCoroutine = null;
    }

    private static float GetDodgeSafetyTimeoutDuration(float dodgeTime, float dodgeTimescale)
    {
        // DodgeTime 0.5 at timescale 0.25 gives 2 seconds; the 0.01 floor turns timescale 0 into
        // 50 seconds instead of a division by zero.
        return Mathf.Max(0f, dodgeTime) / Mathf.Max(0.01f, dodgeTimescale);
    }

    private bool IsCounterWindowOpen()
    {
        var counterWindow = PlayerState.playerData.DodgeCounterWindow;
        // Both ends are inclusive and measured from entry; a window of (0.1, 0.3) is open from 0.1
        // s to 0.3 s after entering.
        return StateNow >= startTime + counterWindow.x && StateNow <= startTime + counterWindow.y;
    }

    private bool TryCounterAttack()
    {
        var canPrimary = player.PrimaryAttackState.CheckIfCanAttack(false, true);
        var canSecondary = player.SecondaryAttackState.CheckIfCanAttack(false, true);
        if (!canPrimary && !canSecondary)
        {
            return false;
        }

        FaceCounterTarget();
        return true;
    }

    private void FaceCounterTarget()
    {
        // Held input wins; otherwise the player turns toward the nearer of two 20-unit horizontal
        // hits. With no hits or equal distances, desiredDir stays 0.
        var desiredDir = xInput;
        if (desiredDir == 0)
        {
            var rightHit = collisionSenses.HorizontalCheck(1, 20f, collisionSenses.WhatCanCheck);
            var leftHit = collisionSenses.HorizontalCheck(-1, 20f, collisionSenses.WhatCanCheck);
            if (rightHit && (!leftHit || rightHit.distance < leftHit.distance))
            {
                desiredDir = 1;
            }
            else if (leftHit && (!rightHit || leftHit.distance < rightHit.distance))
            {
                desiredDir = -1;
            }
        }

        movement.CheckIfShouldFlip(desiredDir);
    }

    public override void PhysicsUpdate()
    {
        base.PhysicsUpdate();
        if (IsCoreTimeFrozen) return;
        CheckIfShouldPlaceAfterImage(PlayerState.playerData.DodgeDistBetweenAfterImages);
    }
}
