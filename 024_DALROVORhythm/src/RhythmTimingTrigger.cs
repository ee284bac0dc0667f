/*
 * Runs one single-button timing judgment per activation and passes its result to Trigger on the
 * saved target. A session starts on install or when a listed upstream ability executes;
 * StartSession validates config, owner, input and presentation, cancels any other session on the
 * same Core, prepares a presentation and starts RunSession on the Core. RunSession waits until the
 * presentation is prepared, schedules it on the DSP timeline, then each frame handles pause and
 * resume, pushes a snapshot and ticks the session until a result appears. A generation counter,
 * bumped by every external cancel, stops stale coroutines, and ReleaseRuntimeState undoes every
 * subscription and input block.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;
using DALROVO.AbilitySystem;
using DALROVO.AbilitySystem.TriggerComponents;
using UnityEngine;
using UnityEngine.InputSystem;

namespace DALROVO.Rhythm
{
    public sealed class RhythmTimingTrigger : TriggerComponent<RhythmTimingTriggerData>
    {
        /// <summary>
        /// Shared by all instances and keyed by Core, so a new session can cancel a session that
        /// another trigger instance runs on the same Core; an entry is removed only by the instance
        /// it points to.
        /// </summary>
        static readonly Dictionary<DALROVO.CoreSystem.Core, RhythmTimingTrigger> ActiveByCore = new Dictionary<DALROVO.CoreSystem.Core, RhythmTimingTrigger>();

        /// <summary>
        /// Incremented with Interlocked before each session, so the first session gets id 1;
        /// failures logged before any session exists use 0.
        /// </summary>
        static long nextSessionId;

        static readonly IRhythmInputClock Clock = new RhythmInputClockAdapter();

        /// <summary>
        /// Used when no presentation service is registered, which StartSession only allows when the
        /// config asks for no visuals and no audio.
        /// </summary>
        static readonly IRhythmPresentationHandle HeadlessPresentation =
            new HeadlessPresentationHandle();

        RhythmTimingSession currentSession;

        IRhythmPresentationHandle presentation;
        InputAction judgeAction;
        Player actionDisabledPlayer;
        /// <summary>
        /// Token from the player's disable registry, kept so that exact block can be removed in
        /// ReleaseRuntimeState.
        /// </summary>
        object actionDisableToken;
        Coroutine sessionRoutine;
        DALROVO.CoreSystem.Core savedTarget;

        /// <summary>
        /// Bumped by every CancelCurrent; RunSession keeps the value it started with and stops once
        /// the two differ.
        /// </summary>
        int generation;
        bool lifecycleSubscribed;
        /// <summary>
        /// Limits logging to one warning per session; cleared in StartSession.
        /// </summary>
        bool currentFailureReported;

        /// <summary>
        /// OnInstall starts a session at once; the other mode subscribes HandleActivation to the
        /// execute event of each non-null activation ability on this Core.
        /// </summary>
        public override void OnAdd()
        {
            if (data.ActivationMode == RhythmActivationMode.OnInstall)
            {
                StartSession(core, spawnSource);
                return;
            }

            if (data.ActivationAbilities is null)
                return;

            foreach (var activationAbility in data.ActivationAbilities)
            {
                if (!activationAbility)
                    continue;

                SubjectEvent<OnExecuteAbilityWithContextEvent, (DALROVO.CoreSystem.Core, AbilityDataSO), AbilityExecutionEventContext>.Register(
                    (core, activationAbility),
                    HandleActivation);
            }
        }

        /// <summary>
        /// Unsubscribes the same (core, ability) pairs OnAdd registered, then cancels any running
        /// session with reason Removed.
        /// </summary>
        public override void OnRemove()
        {
            if (data.ActivationMode == RhythmActivationMode.AbilityExecuted &&
                data.ActivationAbilities is not null)
            {
                foreach (var activationAbility in data.ActivationAbilities)
                {
                    if (!activationAbility)
                        continue;

                    SubjectEvent<OnExecuteAbilityWithContextEvent, (DALROVO.CoreSystem.Core, AbilityDataSO), AbilityExecutionEventContext>.Unregister(
                        (core, activationAbility),
                        HandleActivation);
                }
            }

            CancelCurrent(RhythmCancelReason.Removed);
        }

        /// <summary>
        /// The session targets the event's Target and carries its Source, rather than this
        /// trigger's own core and spawn source.
        /// </summary>
        void HandleActivation(AbilityExecutionEventContext context)
        {
            StartSession(context.Target, context.Source);
        }

        void StartSession(DALROVO.CoreSystem.Core activationTarget, object originalSource)
        {
            // All checks run before any existing session is touched, so a rejected activation only
            // logs a warning and leaves the current session running.
            if (!TryResolveRuntime(
                    out var resolvedAction,
                    out var resolvedPlayer,
                    out var service))
            {
                return;
            }

            // Only one rhythm session runs per Core, so a session owned by a different trigger
            // instance on this Core is canceled first.
            if (ActiveByCore.TryGetValue(core, out var oldOwner) && !ReferenceEquals(oldOwner, this))
            {
                oldOwner.CancelCurrent(RhythmCancelReason.Superseded);
            }

            // Also cancels this instance's own session; because CancelCurrent increments
            // generation, the value captured next belongs only to the new session.
            CancelCurrent(RhythmCancelReason.Superseded);
            int sessionGeneration = generation;

            long sessionId = Interlocked.Increment(ref nextSessionId);
            // Falls back to the owning Core when no live target was given, as on install where
            // core itself is passed in.
            savedTarget = activationTarget ? activationTarget : core;
            judgeAction = resolvedAction;

            currentSession = new RhythmTimingSession(
                sessionId,
                data.TargetTimeSeconds,
                data.PerfectWindowSeconds,
                data.GoodWindowSeconds,
                savedTarget,
                originalSource,
                data.JudgeAction);

            var request = new RhythmPresentationRequest(
                sessionId,
                core,
                savedTarget,
                data.JudgeAction,
                data.TargetTimeSeconds,
                data.PerfectWindowSeconds,
                data.GoodWindowSeconds,
                data.Audio,
                data.Visual);

            // Cleared before Prepare so a failure during preparation is still logged for this new
            // session.
            currentFailureReported = false;

            try
            {
                // A null service yields the headless handle; a service that returns null is
                // handled just below.
                presentation = service?.Prepare(request) ?? HeadlessPresentation;
            }
            catch (Exception exception)
            {
                // The report has to come before the cancel, because ReportCurrentFailure skips
                // logging once CancelCurrent has cleared currentSession.
                ReportCurrentFailure(RhythmCancelReason.PresentationFailed, exception.Message);
                CancelCurrent(RhythmCancelReason.PresentationFailed);
                return;
            }

            if (presentation is null)
            {
                ReportCurrentFailure(
                    RhythmCancelReason.PresentationFailed,
                    "prepare returned null");
                CancelCurrent(RhythmCancelReason.PresentationFailed);
                return;
            }

            // The player, lifecycle subscriptions and the per-Core slot are recorded only after
            // preparation succeeded.
            actionDisabledPlayer = resolvedPlayer;
            SubscribeLifecycle();
            ActiveByCore[core] = this;

            // The coroutine runs on the Core, not on this trigger; CancelCurrent stops it through
            // this handle.
            sessionRoutine = core.StartCoroutine(RunSession(sessionGeneration));
        }

        IEnumerator RunSession(int sessionGeneration)
        {
            // Preparation phase: polls once per frame and leaves quietly if a newer generation
            // exists or the session was cleared.
            while (sessionGeneration == generation &&
                   currentSession != null &&
                   !presentation.IsPrepared)
            {
                if (presentation.HasFailed)
                {
                    ReportCurrentFailure(
                        RhythmCancelReason.PresentationFailed,
                        presentation.FailureReason);
                    CancelFromRoutine(RhythmCancelReason.PresentationFailed);
                    yield break;
                }

                // While a blocking panel is open, a disabled judge action does not count as a
                // failure.
                if (!IsRuntimeValid(
                        allowDisabledInput: IsTrulyPaused(),
                        out var preparationReason))
                {
                    ReportCurrentFailure(
                        preparationReason,
                        GetCancellationDetail(preparationReason));
                    CancelFromRoutine(preparationReason);
                    yield break;
                }

                yield return null;
            }

            // Catches the loop ending because the session was canceled or replaced rather than
            // because preparation finished.
            if (sessionGeneration != generation || currentSession is null)
                yield break;

            // Blocks the judge button's normal gameplay use for the session's length; the token is
            // removed in ReleaseRuntimeState.
            if (data.BlockJudgeGameplayAction)
            {
                actionDisableToken = actionDisabledPlayer.ActionDisableRegistry.Add(
                    GetActionDisableMask(data.JudgeAction));
            }

            // The press handler is added only now, so presses during preparation are ignored.
            judgeAction.started += HandleJudgeInput;

            double dspTime = Clock.DspTime;
            double inputTime = Clock.InputTime;
            // Both timelines start 0.05 s ahead: with DspTime 10.00 and InputTime 3.20, the
            // presentation is scheduled at 10.05 and the session is started with 10.05 and 3.25,
            // giving audio and judgment the same zero point.
            double dspStartTime = dspTime + 0.05;
            try
            {
                presentation.Schedule(dspStartTime);
            }
            catch (Exception exception)
            {
                ReportCurrentFailure(RhythmCancelReason.PresentationFailed, exception.Message);
                CancelFromRoutine(RhythmCancelReason.PresentationFailed);
                yield break;
            }

            currentSession.Start(dspStartTime, inputTime + 0.05);

            // Whether this routine has already paused the session, kept apart from the panel state
            // read each frame.
            bool paused = false;

            while (sessionGeneration == generation && currentSession != null)
            {
                bool trulyPaused = IsTrulyPaused();

                // Disabled input is tolerated while a panel pauses play and until the resume below
                // has gone through.
                if (!IsRuntimeValid(
                        allowDisabledInput: trulyPaused || paused,
                        out var runtimeReason))
                {
                    ReportCurrentFailure(runtimeReason, GetCancellationDetail(runtimeReason));
                    CancelFromRoutine(runtimeReason);
                    yield break;
                }

                // Entering pause: the session and the presentation are frozen at the same DSP
                // time.
                if (trulyPaused && !paused)
                {
                    paused = true;

                    double pauseDspTime = Clock.DspTime;
                    currentSession.Pause(pauseDspTime);

                    try
                    {
                        presentation.Pause(pauseDspTime);
                    }
                    catch (Exception exception)
                    {
                        ReportCurrentFailure(RhythmCancelReason.PresentationFailed, exception.Message);
                        CancelFromRoutine(RhythmCancelReason.PresentationFailed);
                        yield break;
                    }
                }
                else if (!trulyPaused && paused)
                {
                    // Resume waits until the judge action is enabled again, so the session never
                    // runs while presses cannot arrive.
                    if (!judgeAction.enabled)
                    {
                        yield return null;
                        continue;
                    }

                    paused = false;

                    double resumeDspTime = Clock.DspTime;
                    currentSession.Resume(resumeDspTime, Clock.InputTime);

                    try
                    {
                        presentation.Resume(resumeDspTime);
                    }
                    catch (Exception exception)
                    {
                        ReportCurrentFailure(RhythmCancelReason.PresentationFailed, exception.Message);
                        CancelFromRoutine(RhythmCancelReason.PresentationFailed);
                        yield break;
                    }
                }

                // Snapshot and Tick share one DSP reading, so both see the same time in a frame.
                double now = Clock.DspTime;

                try
                {
                    presentation.UpdateSnapshot(currentSession.GetSnapshot(now));
                }
                catch (Exception exception)
                {
                    ReportCurrentFailure(RhythmCancelReason.PresentationFailed, exception.Message);
                    CancelFromRoutine(RhythmCancelReason.PresentationFailed);
                    yield break;
                }

                // Tick returns null while the session is undecided; a non-null result ends the
                // routine through CompleteFromRoutine.
                RhythmResult result =
                    currentSession.Tick(now);

                if (result != null)
                {
                    CompleteFromRoutine(result);
                    yield break;
                }

                yield return null;
            }
        }

        /// <summary>
        /// Uses the Input System event timestamp rather than frame time, and ignores presses when
        /// no session exists.
        /// </summary>
        void HandleJudgeInput(InputAction.CallbackContext context)
        {
            currentSession?.Press(context.time);
        }

        bool TryResolveRuntime(
            out InputAction inputAction,
            out Player player,
            out IRhythmPresentationService service)
        {
            inputAction = null;
            player = null;
            service = null;

            // Checks run in order: gate shape, timing config, owner, input, presentation; the
            // first failure logs a warning with session 0 and returns false with all outputs null.
            if (!IsGateShapeValid(abilityDataSo))
            {
                ReportFailure(
                    0,
                    RhythmCancelReason.ConfigInvalid,
                    "Gate must contain exactly one RhythmTimingTrigger and no Condition or Effect");
                return false;
            }

            // With the defaults (target 2, perfect 0.05, good 0.12) every check passes: perfect
            // lies between 0 and good, good is positive and the target is larger than the good
            // window.
            if (!IsSupportedJudgeAction(data.JudgeAction) ||
                (data.ActivationMode == RhythmActivationMode.AbilityExecuted && !HasActivationAbility()) ||
                data.TargetTimeSeconds <= 0f ||
                data.PerfectWindowSeconds < 0f ||
                data.GoodWindowSeconds <= 0f ||
                data.PerfectWindowSeconds > data.GoodWindowSeconds ||
                data.TargetTimeSeconds <= data.GoodWindowSeconds ||
                data.Visual is { EnableVisual: true, Scale: <= 0f })
            {
                ReportFailure(
                    0,
                    RhythmCancelReason.ConfigInvalid,
                    "invalid timing or judge-action config");
                return false;
            }

            // The owner must be a player Core whose Root carries a Player, whose disable registry
            // RunSession uses.
            if (!core ||
                !core.IsPlayer ||
                !core.Root ||
                !core.Root.TryGetComponent(out player))
            {
                ReportFailure(
                    0,
                    RhythmCancelReason.OwnerInvalid,
                    "owner is not a routable Player Core");
                return false;
            }

            if (POBInputManager.Instance == null ||
                POBInputManager.Instance.InputSetting == null ||
                POBInputManager.Instance.InputSetting.actions == null)
            {
                ReportFailure(
                    0,
                    RhythmCancelReason.InputUnavailable,
                    "input manager is unavailable");
                return false;
            }

            // Looked up by name in the Gameplay map; a missing action is logged with that full
            // name as the detail.
            string actionName =
                "Gameplay/" + InputTriggerTokenUtility.GetGameplayActionName(data.JudgeAction);

            inputAction =
                POBInputManager.Instance.InputSetting.actions.FindAction(
                    actionName,
                    throwIfNotFound: false);

            if (inputAction == null)
            {
                ReportFailure(
                    0,
                    RhythmCancelReason.InputUnavailable,
                    actionName);
                return false;
            }

            // A missing service is only fatal when visuals or audio are configured; otherwise the
            // headless handle is used.
            bool requiresPresentation = RequiresPresentation(data);
            service = RhythmPresentationRegistry.Service;

            if (requiresPresentation && service == null)
            {
                ReportFailure(
                    0,
                    RhythmCancelReason.PresentationUnavailable,
                    "RhythmPresentationHost is unavailable");
                return false;
            }

            return true;
        }

        /// <summary>
        /// True when visuals are enabled or any of the main, Perfect, Good or Miss audio is set; a
        /// null config needs nothing.
        /// </summary>
        static bool RequiresPresentation(RhythmTimingTriggerData triggerData)
        {
            var visual = triggerData?.Visual;

            return (visual is not null && visual.EnableVisual) ||
                   triggerData?.Audio?.Clip is not null ||
                   visual?.Perfect?.Audio is not null ||
                   visual?.Good?.Audio is not null ||
                   visual?.Miss?.Audio is not null;
        }

        bool HasActivationAbility()
        {
            if (data.ActivationAbilities is null)
                return false;

            foreach (var activationAbility in data.ActivationAbilities)
            {
                if (activationAbility)
                    return true;
            }

            return false;
        }

        /// <summary>
        /// Requires exactly one trigger and no conditions or effects; the loop returns on that
        /// single trigger's type check.
        /// </summary>
        internal static bool IsGateShapeValid(AbilityDataSO gate)
        {
            if (!gate ||
                gate.TriggerData is null || gate.TriggerData.Count != 1 ||
                gate.ConditionData is null || gate.ConditionData.Count != 0 ||
                gate.EffectData is null || gate.EffectData.Count != 0)
            {
                return false;
            }

            foreach (var trigger in gate.TriggerData.Values)
                return trigger is RhythmTimingTriggerData;

            return false;
        }

        /// <summary>
        /// Checks owner, target, input and presentation in that order; callers read reason only
        /// when false is returned.
        /// </summary>
        bool IsRuntimeValid(bool allowDisabledInput, out RhythmCancelReason reason)
        {
            if (!core || !core.isActiveAndEnabled)
            {
                reason = RhythmCancelReason.OwnerInvalid;
                return false;
            }

            if (!savedTarget)
            {
                reason = RhythmCancelReason.TargetInvalid;
                return false;
            }

            if (judgeAction == null ||
                (!allowDisabledInput && !judgeAction.enabled))
            {
                reason = RhythmCancelReason.InputUnavailable;
                return false;
            }

            if (presentation.HasFailed)
            {
                reason = RhythmCancelReason.PresentationFailed;
                return false;
            }

            reason = RhythmCancelReason.Removed;
            return true;
        }

        /// <summary>
        /// Play counts as paused only when a panel is open that does not keep time running.
        /// </summary>
        static bool IsTrulyPaused()
        {
            BasePanel panel = PanelManager.CurrentPanel;

            return panel && !panel.KeepTimeRunning;
        }

        /// <summary>
        /// Target is saved first because the release and clearing below drop it; Trigger runs last,
        /// once all session fields are cleared.
        /// </summary>
        void CompleteFromRoutine(RhythmResult result)
        {
            DALROVO.CoreSystem.Core target = savedTarget;

            ReleaseRuntimeState(removeSlot: true);

            currentSession.MarkCompleted();

            try
            {
                presentation.Complete(result);
            }
            catch (Exception exception)
            {
                // A failing presentation cannot keep the result from reaching Trigger.
                Debug.LogException(exception);
            }

            currentSession = null;
            presentation = null;
            sessionRoutine = null;
            savedTarget = null;

            Trigger(target, result);
        }

        /// <summary>
        /// Called from inside RunSession, which exits right after, so it neither stops the
        /// coroutine nor bumps generation.
        /// </summary>
        void CancelFromRoutine(RhythmCancelReason reason)
        {
            CancelSession(reason);
        }

        /// <summary>
        /// For calls from outside the routine: bumping generation makes a still-running routine
        /// stop at its next check, and StopCoroutine ends it at once while the Core is alive.
        /// </summary>
        void CancelCurrent(RhythmCancelReason reason)
        {
            generation++;

            if (sessionRoutine != null && core)
                core.StopCoroutine(sessionRoutine);

            CancelSession(reason);
        }

        /// <summary>
        /// The handle is captured before fields are cleared, and Cancel runs last so an exception
        /// from it is only logged; with no session, each step handles null and nothing is sent.
        /// </summary>
        void CancelSession(RhythmCancelReason reason)
        {
            IRhythmPresentationHandle handle = presentation;

            ReleaseRuntimeState(removeSlot: true);

            currentSession?.Cancel();
            currentSession = null;
            presentation = null;
            sessionRoutine = null;
            savedTarget = null;

            if (handle is null)
                return;

            try
            {
                handle.Cancel(reason);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
        }

        /// <summary>
        /// The flag keeps repeated sessions from stacking handlers; a Core Disable or a player
        /// death event cancels the session.
        /// </summary>
        void SubscribeLifecycle()
        {
            if (lifecycleSubscribed || !core)
                return;

            core.Disable += HandleOwnerDisabled;
            PlayerDeathState.OnPlayerDeath += HandlePlayerDeath;
            lifecycleSubscribed = true;
        }

        void UnsubscribeLifecycle()
        {
            if (!lifecycleSubscribed)
                return;

            // The death handler is removed even when the Core is already destroyed.
            if (core)
                core.Disable -= HandleOwnerDisabled;

            PlayerDeathState.OnPlayerDeath -= HandlePlayerDeath;
            lifecycleSubscribed = false;
        }

        /// <summary>
        /// Both handlers log before canceling, since cancellation clears the session the log needs.
        /// </summary>
        void HandleOwnerDisabled()
        {
            ReportCurrentFailure(RhythmCancelReason.OwnerInvalid, "owner Core disabled");
            CancelCurrent(RhythmCancelReason.OwnerInvalid);
        }

        void HandlePlayerDeath()
        {
            ReportCurrentFailure(RhythmCancelReason.OwnerInvalid, "player died");
            CancelCurrent(RhythmCancelReason.OwnerInvalid);
        }

        /// <summary>
        /// One release path for what StartSession and RunSession acquire; the slot is removed only
        /// while this instance still owns it, so canceling a superseded session cannot evict its
        /// successor.
        /// </summary>
        void ReleaseRuntimeState(bool removeSlot)
        {
            if (judgeAction != null)
                judgeAction.started -= HandleJudgeInput;

            judgeAction = null;

            if (actionDisabledPlayer != null && actionDisableToken != null)
                actionDisabledPlayer.ActionDisableRegistry.Remove(actionDisableToken);

            actionDisabledPlayer = null;
            actionDisableToken = null;

            UnsubscribeLifecycle();

            if (removeSlot &&
                core &&
                ActiveByCore.TryGetValue(core, out var activeTrigger) &&
                ReferenceEquals(activeTrigger, this))
            {
                ActiveByCore.Remove(core);
            }
        }

        /// <summary>
        /// Presentation failures use the handle's own reason when there is one; other reasons use
        /// the enum name.
        /// </summary>
        string GetCancellationDetail(RhythmCancelReason reason)
        {
            return reason == RhythmCancelReason.PresentationFailed
                ? presentation?.FailureReason ?? "presentation failed"
                : reason.ToString();
        }

        void ReportCurrentFailure(RhythmCancelReason reason, string detail)
        {
            // Only the first failure of a session is logged, and nothing once the session is
            // cleared.
            if (currentFailureReported || currentSession == null)
                return;

            currentFailureReported = true;

            ReportFailure(
                currentSession.SessionId,
                reason,
                detail);
        }

        void ReportFailure(long sessionId, RhythmCancelReason reason, string detail)
        {
            string gateName = abilityDataSo ? abilityDataSo.name : "<none>";
            string ownerName = core ? core.name : "<none>";

            Debug.LogWarning(
                $"[RhythmTiming] Gate={gateName} Owner={ownerName} " +
                $"Session={sessionId} Reason={reason} Detail={detail}");
        }

        /// <summary>
        /// Only the four face buttons are accepted, the same four that GetActionDisableMask maps.
        /// </summary>
        static bool IsSupportedJudgeAction(InputTriggerToken token)
        {
            return token == InputTriggerToken.NorthButton ||
                   token == InputTriggerToken.SouthButton ||
                   token == InputTriggerToken.EastButton ||
                   token == InputTriggerToken.WestButton;
        }

        /// <summary>
        /// Validation admits only the four mapped tokens, so sessions do not reach the default arm.
        /// </summary>
        static PlayerActionDisableMask GetActionDisableMask(InputTriggerToken token)
        {
            return token switch
            {
                InputTriggerToken.NorthButton => PlayerActionDisableMask.NorthButton,
                InputTriggerToken.SouthButton => PlayerActionDisableMask.SouthButton,
                InputTriggerToken.EastButton => PlayerActionDisableMask.EastButton,
                InputTriggerToken.WestButton => PlayerActionDisableMask.WestButton,
                _ => default
            };
        }

        /// <summary>
        /// Reports ready at once and never fails, so RunSession schedules on its first frame, and
        /// every call does nothing.
        /// </summary>
        sealed class HeadlessPresentationHandle : IRhythmPresentationHandle
        {
            public bool IsPrepared => true;
            public bool HasFailed => false;
            public string FailureReason => string.Empty;
            public void Schedule(double dspStartTime) { }
            public void Pause(double dspTime) { }
            public void Resume(double dspTime) { }
            public void UpdateSnapshot(RhythmSessionSnapshot snapshot) { }
            public void Complete(RhythmResult result) { }
            public void Cancel(RhythmCancelReason reason) { }
        }
    }

    /// <summary>
    /// Inspector settings for one rhythm gate; TryResolveRuntime rejects values outside its timing
    /// rules before any session starts.
    /// </summary>
    [Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Trigger,
        "节奏判定",
        "监听上游 Ability 或安装事件，启动一次单键节奏判定并输出 RhythmResult。",
        "判定使用 Input System 事件时间和独立 DSP/realtime 时间轴，不受玩法慢动作影响；真正暂停时冻结。结果作为 source 触发当前 Gate Ability，再由 AbilityExecuteTrigger 与 RhythmGradeCondition 分流。")]
    public sealed class RhythmTimingTriggerData : TriggerComponentData<RhythmTimingTrigger>
    {
        [field: SerializeField]
        public RhythmActivationMode ActivationMode { get; private set; }

        /// <summary>
        /// Used only in AbilityExecuted mode; null entries are skipped, but at least one non-null
        /// ability is required.
        /// </summary>
        [field: SerializeField]
        public HashSet<AbilityDataSO> ActivationAbilities { get; private set; }
            = new HashSet<AbilityDataSO>();

        [field: SerializeField]
        public InputTriggerToken JudgeAction { get; private set; }
            = InputTriggerToken.NorthButton;

        [field: SerializeField]
        public bool BlockJudgeGameplayAction { get; private set; } = true;

        [field: SerializeField]
        public float TargetTimeSeconds { get; private set; } = 2f;

        /// <summary>
        /// Must not exceed the good window, and the target time must be larger than the good
        /// window.
        /// </summary>
        [field: SerializeField]
        public float PerfectWindowSeconds { get; private set; } = 0.05f;

        [field: SerializeField]
        public float GoodWindowSeconds { get; private set; } = 0.12f;

        [field: SerializeField]
        public RhythmAudioConfig Audio { get; private set; }

        [field: SerializeField]
        public RhythmVisualConfig Visual { get; private set; } = new RhythmVisualConfig();
    }
}
