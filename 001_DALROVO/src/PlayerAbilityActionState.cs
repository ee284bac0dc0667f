/*
 * Runs a player ability action as a state-machine state. TryStart handles two kinds of action. A
 * non-animated action runs at once through ExecuteImmediate. An animated action is stored as a
 * pending request, and the player is then changed into this state; Enter promotes that pending
 * request to the current one. While a request is current, animation callbacks drive its lifecycle:
 * the action trigger commits it, the interrupt trigger opens a window where input can end it, and
 * animation end or a watchdog finishes it. Terminate is where animated actions get their terminal
 * phase and Lifecycle callback, and Exit cancels or interrupts any action still running.
 */
using DALROVO;
using DALROVO.FSMSystem;
using DALROVO.AbilitySystem;

using UnityEngine;

public class PlayerAbilityActionState : PlayerAbilityState
{
    /// <summary>
    /// Slot names written into core.OverrideAnim by ApplyAnimationOverrides for the anticipation
    /// and action clips.
    /// </summary>
    private const string AnticipationOverrideKey = "Skill_Anticipation";
    private const string ActionOverrideKey = "Skill_Action";
    /// <summary>
    /// Seconds added past the summed clip length before the watchdog may end the action; clips of
    /// 0.4 s and 0.6 s give a 1.25 s threshold.
    /// </summary>
    private const float WatchdogGraceSeconds = 0.25f;

    /// <summary>
    /// Filled by TryStart and consumed by the next Enter, which moves it into currentRequest.
    /// </summary>
    private AbilityActionRequest pendingRequest;
    private AbilityActionRequest currentRequest;
    /// <summary>
    /// Registration returned by ActionDisableRegistry.Add; null means no mask is registered, and
    /// ClearPolicy removes it on Exit.
    /// </summary>
    private object actionDisableToken;
    private bool hasPendingRequest;
    private bool hasCurrentRequest;
    /// <summary>
    /// True only when TryStart restarts this state while it is already current, so the Exit run by
    /// that transition keeps the new pending request for the following Enter.
    /// </summary>
    private bool preservePendingRequestOnExit;
    /// <summary>
    /// Set by Terminate so the terminal phase and OnTerminated happen at most once per request;
    /// also blocks every further animation callback.
    /// </summary>
    private bool completed;
    /// <summary>
    /// Chooses Interrupted over Canceled on early exit, and Finished over Canceled on normal end.
    /// </summary>
    private bool committed;
    /// <summary>
    /// Opened by AnimationInterruptTrigger; enables input interruption and CheckAction in
    /// LogicUpdate.
    /// </summary>
    private bool canInterrupt;
    /// <summary>
    /// Fixed at Enter from !isGrounded, so the air or ground clip set stays the same for the whole
    /// action even after landing.
    /// </summary>
    private bool useAirAnimation;

    protected AbilityActionDataSO CurrentAction => hasCurrentRequest ? currentRequest.Action : null;
    protected bool IsActionCommitted => committed;
    protected bool UseAirAnimation => useAirAnimation;

    /// <summary>
    /// A request's EntryStateType overrides the state type reported by the base class.
    /// </summary>
    protected override StateType EffectiveStateType =>
        hasCurrentRequest && currentRequest.EntryStateType.HasValue
            ? currentRequest.EntryStateType.Value
            : base.EffectiveStateType;

    public PlayerAbilityActionState(Player player, PlayerStateMachine stateMachine, string animBoolName, StateType stateType)
        : base(player, stateMachine, animBoolName, stateType)
    {
    }

    /// <summary>
    /// Returns true only when the action actually started; the result carries the rejection reason
    /// otherwise.
    /// </summary>
    public bool TryStart(AbilityActionRequest request, out AbilityActionRequestResult result)
    {
        // Unity object truthiness, so a missing or destroyed asset is rejected.
        if (!request.Action)
        {
            result = AbilityActionRequestResult.Rejected("AbilityActionDataSO is missing.");
            return false;
        }

        // Non-animated actions never enter this state; entry rules are still checked unless the
        // caller already validated entry.
        if (!request.Action.IsAnimated)
        {
            if (!request.CallerValidatedEntry && !CanEnterFromCurrentState())
            {
                result = AbilityActionRequestResult.Rejected("Current Player state cannot start Ability Action.");
                return false;
            }

            result = ExecuteImmediate(request);
            return result.IsAccepted;
        }

        // Without CallerValidatedEntry a running action cannot be replaced; with it, the new
        // request replaces the running one by re-entering this state.
        if (stateMachine.CurrentState == this && !request.CallerValidatedEntry)
        {
            result = AbilityActionRequestResult.Rejected("Player Ability Action is busy.");
            return false;
        }

        // From another state, entry is allowed only from the states listed in
        // CanEnterFromCurrentState.
        if (stateMachine.CurrentState != this && !request.CallerValidatedEntry && !CanEnterFromCurrentState())
        {
            result = AbilityActionRequestResult.Rejected("Current Player state cannot start Ability Action.");
            return false;
        }

        pendingRequest = request;
        hasPendingRequest = true;
        preservePendingRequestOnExit = stateMachine.CurrentState == this;
        stateMachine.ChangeState(this);

        // The transition may be refused or redirected, so acceptance is checked afterwards: this
        // state must be current and hold a request matching the submitted action and source data.
        bool accepted = stateMachine.CurrentState == this && hasCurrentRequest
            && currentRequest.Action == request.Action
            && currentRequest.SourceData == request.SourceData;
        result = accepted ? AbilityActionRequestResult.Accepted : AbilityActionRequestResult.Rejected("Player state transition rejected Ability Action.");
        return accepted;
    }

    public bool IsRunningAction(AbilityActionDataSO action)
    {
        // Returns false once the action has terminated, even while the state has not yet exited.
        return hasCurrentRequest && !completed && currentRequest.Action == action;
    }

    public bool IsCurrentSourceData(DALROVO.TriggerDataSO sourceData)
    {
        return hasCurrentRequest && currentRequest.SourceData == sourceData;
    }

    public override void Enter()
    {
        // Promoted before base.Enter, so anything there that reads EffectiveStateType already sees
        // the new request.
        PromotePendingRequest();
        base.Enter();
        completed = false;
        committed = false;
        canInterrupt = false;
        useAirAnimation = !isGrounded;

        // Entered without a request, the state only sets isAbilityDone and applies no policy,
        // overrides or events.
        if (!hasCurrentRequest || !currentRequest.Action)
        {
            isAbilityDone = true;
            return;
        }

        // Clips are overridden before the policy and the Started event, so listeners see the
        // action already configured.
        ApplyAnimationOverrides(currentRequest.Action);
        ApplyPolicy(currentRequest.Action);
        OnAnimatedActionStarted(currentRequest);
        EmitPhase(AbilityActionPhase.Started);
    }

    public override void Exit()
    {
        AbilityActionRequest exitingRequest = currentRequest;
        bool exitingHasCurrentRequest = hasCurrentRequest;
        // Leaving before termination reports Interrupted if the commit happened, otherwise
        // Canceled.
        if (hasCurrentRequest && !completed)
            Terminate(committed ? AbilityActionPhase.Interrupted : AbilityActionPhase.Canceled);

        if (exitingHasCurrentRequest)
            OnAnimatedActionExiting(exitingRequest);

        // Releases the disable mask and resets per-action fields; the pending request is dropped
        // unless this exit belongs to a restart.
        ClearPolicy();
        ClearCurrentRequest();
        if (!preservePendingRequestOnExit)
        {
            pendingRequest = default;
            hasPendingRequest = false;
        }

        preservePendingRequestOnExit = false;
        base.Exit();
    }

    public override void LogicUpdate()
    {
        base.LogicUpdate();
        // Nothing advances while core time is frozen or after termination.
        if (!hasCurrentRequest || !currentRequest.Action || completed || IsCoreTimeFrozen)
            return;

        // Checked in priority order: animation end, interrupt input, other actions, then the
        // watchdog.
        if (isAnimationFinished)
        {
            FinishAction();
            return;
        }

        // Inside the interrupt window, any horizontal input or holding down ends the action.
        if (canInterrupt && (xInput != 0 || yInput == -1))
        {
            Terminate(committed ? AbilityActionPhase.Interrupted : AbilityActionPhase.Canceled);
            return;
        }

        if (canInterrupt)
        {
            // CheckAction may switch to another state whose transition runs Exit and terminates
            // this request, so the method stops if that happened.
            CheckAction();
            if (!hasCurrentRequest || completed)
                return;
        }

        // Fallback for when no finish event arrives.
        if (HasReachedWatchdog())
            FinishAction();
    }

    public override void PhysicsUpdate()
    {
        base.PhysicsUpdate();
        if (!hasCurrentRequest || !currentRequest.Action)
            return;

        // With BrakeUntilCommit, velocity follows the friction curve from state entry until the
        // commit happens.
        if (currentRequest.Action.BrakeUntilCommit && !committed)
            movement.Brake(startTime, PlayerState.playerData.BrakeDuration, PlayerState.playerData.FrictionCurve);
    }

    public override void AnimationActionTrigger()
    {
        if (!hasCurrentRequest || !currentRequest.Action || completed)
            return;

        // The animation's action event is the commit point.
        TryCommitCurrent();
    }

    public override void AnimationFinishTrigger()
    {
        // Only raises a flag; LogicUpdate finishes the action on its next tick.
        isAnimationFinished = true;
    }

    public override void AnimationInterruptTrigger()
    {
        if (!hasCurrentRequest || !currentRequest.Action || completed)
            return;

        canInterrupt = true;
    }

    public override void AnimationFrameEventTrigger(int eventId)
    {
        // Event ids of zero or less are ignored; the others are forwarded with the request's
        // source data and the current commit flag.
        if (eventId <= 0 || !hasCurrentRequest || !currentRequest.Action || completed)
            return;

        AbilityAnimationFrameEvent.Trigger(core, new AbilityAnimationFrameEventContext(
            core,
            currentRequest.Action,
            eventId,
            currentRequest.SourceData,
            currentRequest.SourceCore,
            committed));
    }

    private void PromotePendingRequest()
    {
        // Clearing the pending slot means each request is consumed by exactly one Enter.
        currentRequest = pendingRequest;
        hasCurrentRequest = hasPendingRequest;
        pendingRequest = default;
        hasPendingRequest = false;
    }

    /// <summary>
    /// Emits Started; with no Lifecycle the commit counts as accepted. A refused commit emits
    /// Canceled, notifies Lifecycle and returns the reason; an accepted one emits Committed and
    /// Finished back to back.
    /// </summary>
    private AbilityActionRequestResult ExecuteImmediate(AbilityActionRequest request)
    {
        if (request.EntryStateType.HasValue)
            StateEvent.Trigger(core, request.EntryStateType.Value);

        EmitPhase(request, AbilityActionPhase.Started);
        AbilityActionCommitResult commitResult = request.Lifecycle?.TryCommit() ?? AbilityActionCommitResult.Committed;
        if (!commitResult.IsCommitted)
        {
            EmitPhase(request, AbilityActionPhase.Canceled);
            request.Lifecycle?.OnTerminated(AbilityActionPhase.Canceled);
            return AbilityActionRequestResult.Rejected(commitResult.Reason);
        }

        EmitPhase(request, AbilityActionPhase.Committed);
        EmitPhase(request, AbilityActionPhase.Finished);
        request.Lifecycle?.OnTerminated(AbilityActionPhase.Finished);
        return AbilityActionRequestResult.Accepted;
    }

    private bool TryCommitCurrent()
    {
        if (!hasCurrentRequest || !currentRequest.Action || completed)
            return false;
        // Idempotent: later calls return true without calling TryCommit again.
        if (committed)
            return true;

        AbilityActionCommitResult commitResult = currentRequest.Lifecycle?.TryCommit() ?? AbilityActionCommitResult.Committed;
        if (!commitResult.IsCommitted)
        {
            // A refused commit is logged and cancels the action.
            ReportActionError($"commit rejected: {commitResult.Reason}");
            Terminate(AbilityActionPhase.Canceled);
            return false;
        }

        committed = true;
        EmitPhase(AbilityActionPhase.Committed);
        return true;
    }

    private void FinishAction()
    {
        if (!hasCurrentRequest || !currentRequest.Action || completed)
            return;

        // Reaching the end without a commit is logged as an error, and the action ends Canceled
        // instead of Finished.
        if (!committed)
        {
            ReportActionError(isAnimationFinished
                ? "animation finished before the configured commit event was received"
                : "animation watchdog expired before the configured commit event was received");
        }

        Terminate(committed ? AbilityActionPhase.Finished : AbilityActionPhase.Canceled);
    }

    private void Terminate(AbilityActionPhase terminalPhase)
    {
        if (completed || !hasCurrentRequest || !currentRequest.Action)
            return;

        completed = true;
        isAbilityDone = true;
        EmitPhase(terminalPhase);
        currentRequest.Lifecycle?.OnTerminated(terminalPhase);
    }

    /// <summary>
    /// Elapsed time since entry must first reach clip length plus grace. Without an animator that
    /// alone ends the action. Otherwise layer 0 must be at normalizedTime 1 or more, and the next
    /// state must be too during a transition.
    /// </summary>
    private bool HasReachedWatchdog()
    {
        float clipDuration = GetClipDuration();
        if (StateNow - startTime < Mathf.Max(0f, clipDuration) + WatchdogGraceSeconds)
            return false;
        if (!player.Anim)
            return true;

        AnimatorStateInfo current = player.Anim.GetCurrentAnimatorStateInfo(0);
        if (current.normalizedTime < 1f)
            return false;
        if (!player.Anim.IsInTransition(0))
            return true;

        return player.Anim.GetNextAnimatorStateInfo(0).normalizedTime >= 1f;
    }

    /// <summary>
    /// Sums the anticipation and action clip lengths of the chosen variant, counting a clip used in
    /// both slots once and a missing clip as zero.
    /// </summary>
    protected virtual float GetClipDuration()
    {
        AbilityActionAnimationSet animation = currentRequest.Action.ResolveAnimation(useAirAnimation);
        float duration = 0f;
        if (animation.AnticipationClip)
            duration += animation.AnticipationClip.length;
        if (animation.ActionClip && animation.ActionClip != animation.AnticipationClip)
            duration += animation.ActionClip.length;
        return duration;
    }

    private bool CanEnterFromCurrentState()
    {
        // Fixed list of states from which an action may start without caller validation.
        PlayerState state = stateMachine.CurrentState;
        return state == player.IdleState
            || state == player.MoveState
            || state == player.BrakeState
            || state == player.DownState
            || state == player.JumpState
            || state == player.InAirState
            || state == player.LandState
            || state == player.WallSlideState
            || state == player.SprintState
            || state == player.CrouchIdleState
            || state == player.RiseState
            || state == player.SlideState;
    }

    protected virtual void ApplyAnimationOverrides(AbilityActionDataSO action)
    {
        // Without an override controller no clips are swapped; otherwise both slots are written,
        // even when a clip is null.
        if (!core.OverrideAnim)
            return;

        AbilityActionAnimationSet animation = action.ResolveAnimation(useAirAnimation);
        core.OverrideAnim[AnticipationOverrideKey] = animation.AnticipationClip;
        core.OverrideAnim[ActionOverrideKey] = animation.ActionClip;
    }

    protected virtual void OnAnimatedActionStarted(AbilityActionRequest request)
    {
    }

    protected virtual void OnAnimatedActionExiting(AbilityActionRequest request)
    {
    }

    private void ApplyPolicy(AbilityActionDataSO action)
    {
        AbilityActionPolicy policy = action.Policy;
        // Stops the player, applies the action's gravity scale and super armor, then registers a
        // disable mask if the policy needs one.
        movement.SetVelocityZero();
        movement.SetGravityScale(action.GravityScale);
        SetStateSuperArmor(action.SuperArmorLevel);

        PlayerActionDisableMask disableMask = GetActionDisableMask(policy);
        if (disableMask != PlayerActionDisableMask.None)
            actionDisableToken = player.ActionDisableRegistry.Add(disableMask);
    }

    private void ClearPolicy()
    {
        if (actionDisableToken == null)
            return;

        player.ActionDisableRegistry.Remove(actionDisableToken);
        actionDisableToken = null;
    }

    /// <summary>
    /// The two policy checks are OR-ed, so both flags may be set together.
    /// </summary>
    private static PlayerActionDisableMask GetActionDisableMask(AbilityActionPolicy policy)
    {
        PlayerActionDisableMask mask = PlayerActionDisableMask.None;
        if (policy.WeaponPolicy == AbilityActionWeaponPolicy.BlockAttacks)
            mask |= PlayerActionDisableMask.AllWeapons;
        if (policy.InputLockPolicy == AbilityActionInputLockPolicy.BlockCombatActions)
            mask |= PlayerActionDisableMask.All;
        return mask;
    }

    private void EmitPhase(AbilityActionPhase phase)
    {
        EmitPhase(currentRequest, phase);
    }

    private void EmitPhase(AbilityActionRequest request, AbilityActionPhase phase)
    {
        AbilityActionEvent.Trigger(core, new AbilityActionEventContext(core, request.Action, phase, request.SourceData, request.SourceCore));
    }

    private void ReportActionError(string detail)
    {
        string assetName = currentRequest.Action ? currentRequest.Action.name : "<missing>";
        // Passing player as the context object lets the Unity console select it from the log
        // entry.
        Debug.LogError($"[{GetType().Name}] Action '{assetName}': {detail}.", player);
    }

    /// <summary>
    /// Resets every per-action flag so the next Enter starts clean.
    /// </summary>
    private void ClearCurrentRequest()
    {
        hasCurrentRequest = false;
        currentRequest = default;
        completed = false;
        committed = false;
        canInterrupt = false;
        useAirAnimation = false;
    }
}
