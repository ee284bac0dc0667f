/*
 * Turns Unity Input System actions into ability triggers for a player-owned core. It runs in one
 * of three modes chosen by the trigger data: a single action phase, a combo of tokens held
 * together within a time tolerance, or an ordered sequence of tokens. OnAdd resolves actions under
 * the "Gameplay/" map through the input manager singleton and subscribes callbacks, and OnRemove
 * detaches them using the stored action and delegate lists. Button tokens arrive through started
 * and canceled events, while move tokens are derived by comparing the previous and new Vector2 of
 * the one shared Move action. Successful paths end in Trigger(core), and sequence mode also
 * broadcasts progress events and spawns particles when its visual config enables them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.InputSystem;
using DALROVO;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    public class InputActionTrigger : TriggerComponent<InputActionTriggerData>
    {
        /// <summary>
        /// Shared by all instances and incremented only after a successful subscription, so
        /// assigned ids start at 1 and an instance that failed to subscribe keeps triggerId 0;
        /// progress events carry this id so listeners can tell triggers apart.
        /// </summary>
        private static int s_nextTriggerId;
        /// <summary>
        /// Scratch lists refilled by CollectTriggeredMoveTokens on each Move callback instead of
        /// allocating per event; the capacity of 3 is only the initial size.
        /// </summary>
        private readonly List<InputTriggerToken> moveStartedTokens = new List<InputTriggerToken>(3);
        private readonly List<InputTriggerToken> moveCanceledTokens = new List<InputTriggerToken>(3);

        private int triggerId;
        /// <summary>
        /// Set only when a subscribe path reaches its end; OnRemove does nothing while it is false.
        /// </summary>
        private bool subscribed;
        /// <summary>
        /// Shared by Single mode and by the one-token fallback of Combo and Sequence; only one mode
        /// is active per instance, chosen by data.Mode.
        /// </summary>
        private InputAction singleAction;
        /// <summary>
        /// Last Move vector seen, so the next callback can detect a direction change as an edge
        /// between old and new values.
        /// </summary>
        private Vector2 singleMoveInput;
        private InputTriggerToken singleFallbackToken;
        private bool singleFallbackUsesMove;
        private bool singleFallbackSubscribed;

        private InputTriggerToken[] comboTokens;
        /// <summary>
        /// Maps each deduplicated combo token to its slot in comboPressTimes and comboActiveFlags.
        /// </summary>
        private Dictionary<InputTriggerToken, int> comboTokenIndices;
        /// <summary>
        /// comboButtonActions, comboStartedCallbacks and comboCanceledCallbacks are parallel lists:
        /// entry i of each belongs to the same action, which lets UnsubscribeCombo remove the exact
        /// lambdas it added.
        /// </summary>
        private List<InputAction> comboButtonActions;
        private List<Action<InputAction.CallbackContext>> comboStartedCallbacks;
        private List<Action<InputAction.CallbackContext>> comboCanceledCallbacks;
        private InputAction comboMoveAction;
        private float[] comboPressTimes;
        private bool[] comboActiveFlags;
        /// <summary>
        /// Latches after the combo fires so holding every token does not fire again; a release of
        /// any token clears it.
        /// </summary>
        private bool comboFired;
        private Vector2 comboMoveInput;

        private InputAction sequenceMoveAction;
        private List<InputAction> sequenceButtonActions;
        private List<Action<InputAction.CallbackContext>> sequenceStartedCallbacks;
        private InputTriggerToken[] sequenceExpected;
        /// <summary>
        /// Count of steps matched so far, which is also the index of the next expected token.
        /// </summary>
        private int sequenceIndex;
        /// <summary>
        /// Unscaled time of the last matched step, used for the step timeout.
        /// </summary>
        private float lastStepTime;
        private Vector2 sequenceMoveInput;

        /// <summary>
        /// Both guards return before subscribing, leaving subscribed false so the matching OnRemove
        /// becomes a no-op.
        /// </summary>
        public override void OnAdd()
        {
            if (!IsPlayerCore(core))
            {
                Debug.LogWarning($"[InputActionTrigger] 仅支持 Player Core，当前: {(core ? core.name : "null")}");
                return;
            }

            if (POBInputManager.Instance == null || POBInputManager.Instance.InputSetting == null)
            {
                Debug.LogWarning("[InputActionTrigger] DALROVOInputManager 未初始化，跳过订阅");
                return;
            }

            switch (data.Mode)
            {
                case InputTriggerMode.Single:
                    SubscribeSingle();
                    break;
                case InputTriggerMode.Combo:
                    SubscribeCombo();
                    break;
                case InputTriggerMode.Sequence:
                    SubscribeSequence();
                    break;
            }

            // The id is assigned only when a subscribe call set subscribed, which includes the
            // one-token fallback in Combo and Sequence.
            if (subscribed)
            {
                triggerId = ++s_nextTriggerId;
            }
        }

        /// <summary>
        /// The switch mirrors OnAdd by data.Mode, so the mode must not change between add and
        /// remove or the wrong unsubscribe routine runs.
        /// </summary>
        public override void OnRemove()
        {
            if (!subscribed)
            {
                return;
            }

            switch (data.Mode)
            {
                case InputTriggerMode.Single:
                    UnsubscribeSingle();
                    break;
                case InputTriggerMode.Combo:
                    UnsubscribeCombo();
                    break;
                case InputTriggerMode.Sequence:
                    UnsubscribeSequence();
                    break;
            }

            subscribed = false;

            // Runs after UnsubscribeSequence has cleared sequenceExpected and zeroed
            // sequenceIndex, so the Removed event carries a null sequence and index 0.
            if (data.Mode == InputTriggerMode.Sequence)
            {
                SequenceVisualConfig visualConfig = data.VisualConfig;
                if (visualConfig != null && visualConfig.EnableVisual)
                {
                    BroadcastSequenceProgress(SequenceProgressType.Removed);
                }
            }
        }

        /// <summary>
        /// Every move token is read from the one Move action and needs each started, performed and
        /// canceled value to track edges, so all three events are hooked regardless of data.Phase;
        /// button tokens hook only the configured phase. A missing action returns with subscribed
        /// still false.
        /// </summary>
        private void SubscribeSingle()
        {
            if (InputTriggerTokenUtility.IsMoveToken(data.ActionToken))
            {
                singleAction = FindAction(InputTriggerToken.Move);
                if (singleAction == null)
                {
                    return;
                }

                singleMoveInput = Vector2.zero;
                singleAction.started += OnSingleMoveCallback;
                singleAction.performed += OnSingleMoveCallback;
                singleAction.canceled += OnSingleMoveCallback;
                subscribed = true;
                return;
            }

            singleAction = FindAction(data.ActionToken);
            if (singleAction == null)
            {
                return;
            }

            switch (data.Phase)
            {
                case InputPhase.Started:
                    singleAction.started += OnSingleButtonCallback;
                    break;
                case InputPhase.Performed:
                    singleAction.performed += OnSingleButtonCallback;
                    break;
                case InputPhase.Cancelled:
                    singleAction.canceled += OnSingleButtonCallback;
                    break;
            }

            subscribed = true;
        }

        /// <summary>
        /// Must detach from the same event picked by data.Phase at subscribe time; the move check
        /// repeats the subscribe-side test on data.ActionToken.
        /// </summary>
        private void UnsubscribeSingle()
        {
            if (singleAction == null)
            {
                return;
            }

            if (InputTriggerTokenUtility.IsMoveToken(data.ActionToken))
            {
                singleAction.started -= OnSingleMoveCallback;
                singleAction.performed -= OnSingleMoveCallback;
                singleAction.canceled -= OnSingleMoveCallback;
                singleMoveInput = Vector2.zero;
            }
            else
            {
                switch (data.Phase)
                {
                    case InputPhase.Started:
                        singleAction.started -= OnSingleButtonCallback;
                        break;
                    case InputPhase.Performed:
                        singleAction.performed -= OnSingleButtonCallback;
                        break;
                    case InputPhase.Cancelled:
                        singleAction.canceled -= OnSingleButtonCallback;
                        break;
                }
            }

            singleAction = null;
        }

        /// <summary>
        /// Checks the player's disable mask before firing; releases pass through because the
        /// blocking check ignores the Cancelled phase.
        /// </summary>
        private void OnSingleButtonCallback(InputAction.CallbackContext ctx)
        {
            if (IsActionBlockedByActionDisable(data.ActionToken, data.Phase))
            {
                return;
            }

            Trigger(core);
        }

        /// <summary>
        /// ShouldTriggerMoveToken decides from the previous and new vectors, and the stored vector
        /// is updated after the check so the next event compares against this one.
        /// </summary>
        private void OnSingleMoveCallback(InputAction.CallbackContext ctx)
        {
            Vector2 moveInput = ctx.ReadValue<Vector2>();

            if (InputTriggerTokenUtility.ShouldTriggerMoveToken(data.ActionToken, data.Phase, singleMoveInput, moveInput))
            {
                Trigger(core);
            }

            singleMoveInput = moveInput;
        }

        /// <summary>
        /// With fewer than two tokens, a single token falls back to a Started subscription and a
        /// null or empty list subscribes nothing. Distinct keeps first-occurrence order, so [Jump,
        /// Attack, Jump] becomes [Jump, Attack] with indices 0 and 1.
        /// </summary>
        private void SubscribeCombo()
        {
            List<InputTriggerToken> rawTokens = data.ComboTokens;
            if (rawTokens == null || rawTokens.Count < 2)
            {
                Debug.LogWarning("[InputActionTrigger] Combo 模式需要至少 2 个 Token，退化为 Single Started");
                if (rawTokens != null && rawTokens.Count == 1)
                {
                    SubscribeSingleFallback(rawTokens[0]);
                }

                return;
            }

            List<InputTriggerToken> uniqueTokens = rawTokens.Distinct().ToList();
            if (uniqueTokens.Count < rawTokens.Count)
            {
                Debug.LogWarning("[InputActionTrigger] Combo 列表有重复 Token，已自动去重");
            }

            comboTokens = uniqueTokens.ToArray();
            comboTokenIndices = comboTokens.Select((token, index) => (token, index)).ToDictionary(pair => pair.token, pair => pair.index);
            comboPressTimes = new float[comboTokens.Length];
            comboActiveFlags = new bool[comboTokens.Length];
            comboFired = false;
            comboMoveInput = Vector2.zero;
            comboButtonActions = new List<InputAction>();
            comboStartedCallbacks = new List<Action<InputAction.CallbackContext>>();
            comboCanceledCallbacks = new List<Action<InputAction.CallbackContext>>();

            // Each button token gets its own lambdas that capture the token, so one handler pair
            // knows which slot to update; the delegates are stored because anonymous lambdas
            // cannot otherwise be removed.
            foreach (InputTriggerToken token in comboTokens.Where(token => !InputTriggerTokenUtility.IsMoveToken(token)))
            {
                InputAction action = FindAction(token);
                if (action == null)
                {
                    return;
                }

                InputTriggerToken capturedToken = token;
                Action<InputAction.CallbackContext> onStarted = _ => OnComboTokenStarted(capturedToken);
                Action<InputAction.CallbackContext> onCanceled = _ => OnComboTokenCanceled(capturedToken);
                action.started += onStarted;
                action.canceled += onCanceled;
                comboButtonActions.Add(action);
                comboStartedCallbacks.Add(onStarted);
                comboCanceledCallbacks.Add(onCanceled);
            }

            // All move tokens share one subscription to the Move action, which splits vector
            // changes into per-token starts and cancels.
            if (comboTokens.Any(InputTriggerTokenUtility.IsMoveToken))
            {
                comboMoveAction = FindAction(InputTriggerToken.Move);
                if (comboMoveAction == null)
                {
                    return;
                }

                comboMoveAction.started += OnComboMoveCallback;
                comboMoveAction.performed += OnComboMoveCallback;
                comboMoveAction.canceled += OnComboMoveCallback;
            }

            subscribed = true;
        }

        /// <summary>
        /// Also tries the fallback teardown, because a one-token combo subscribed through
        /// SubscribeSingleFallback; that call returns at once when no fallback was set.
        /// </summary>
        private void UnsubscribeCombo()
        {
            UnsubscribeSingleFallback();

            if (comboButtonActions != null)
            {
                for (int i = 0; i < comboButtonActions.Count; i++)
                {
                    comboButtonActions[i].started -= comboStartedCallbacks[i];
                    comboButtonActions[i].canceled -= comboCanceledCallbacks[i];
                }
            }

            if (comboMoveAction != null)
            {
                comboMoveAction.started -= OnComboMoveCallback;
                comboMoveAction.performed -= OnComboMoveCallback;
                comboMoveAction.canceled -= OnComboMoveCallback;
            }

            comboTokens = null;
            comboTokenIndices = null;
            comboButtonActions = null;
            comboStartedCallbacks = null;
            comboCanceledCallbacks = null;
            comboMoveAction = null;
            comboPressTimes = null;
            comboActiveFlags = null;
            comboMoveInput = Vector2.zero;
        }

        /// <summary>
        /// Collects the move tokens that start and end in the transition from the stored vector to
        /// the new one and feeds them to the same handlers as buttons. Tokens that are not part of
        /// the combo are dropped by the index lookup in those handlers.
        /// </summary>
        private void OnComboMoveCallback(InputAction.CallbackContext ctx)
        {
            Vector2 newMoveInput = ctx.ReadValue<Vector2>();

            InputTriggerTokenUtility.CollectTriggeredMoveTokens(comboMoveInput, newMoveInput, InputPhase.Started, moveStartedTokens);
            for (int i = 0; i < moveStartedTokens.Count; i++)
            {
                OnComboTokenStarted(moveStartedTokens[i]);
            }

            InputTriggerTokenUtility.CollectTriggeredMoveTokens(comboMoveInput, newMoveInput, InputPhase.Cancelled, moveCanceledTokens);
            for (int i = 0; i < moveCanceledTokens.Count; i++)
            {
                OnComboTokenCanceled(moveCanceledTokens[i]);
            }

            comboMoveInput = newMoveInput;
        }

        /// <summary>
        /// Press time uses unscaled time so time-scale changes do not stretch or shrink the
        /// tolerance window. A blocked press is not recorded, so that slot stays inactive and the
        /// combo cannot complete.
        /// </summary>
        private void OnComboTokenStarted(InputTriggerToken token)
        {
            if (comboTokenIndices == null || !comboTokenIndices.TryGetValue(token, out int index))
            {
                return;
            }

            if (IsActionBlockedByActionDisable(token, InputPhase.Started))
            {
                return;
            }

            comboPressTimes[index] = Time.unscaledTime;
            comboActiveFlags[index] = true;
            CheckCombo();
        }

        /// <summary>
        /// Clearing comboFired re-arms the combo; the old press time is left in place and is
        /// overwritten on the next press.
        /// </summary>
        private void OnComboTokenCanceled(InputTriggerToken token)
        {
            if (comboTokenIndices == null || !comboTokenIndices.TryGetValue(token, out int index))
            {
                return;
            }

            comboActiveFlags[index] = false;
            comboFired = false;
        }

        /// <summary>
        /// Fires only when every slot is active and the spread of press times is within
        /// ComboTolerance. With tolerance 0.1, presses at 5.00 and 5.08 give a spread of 0.08 and
        /// fire; presses at 5.00 and 5.20 give 0.20 and do not, and holding both changes nothing
        /// because only a new press calls this method.
        /// </summary>
        private void CheckCombo()
        {
            if (comboActiveFlags == null || comboPressTimes == null)
            {
                return;
            }

            for (int i = 0; i < comboActiveFlags.Length; i++)
            {
                if (!comboActiveFlags[i])
                {
                    return;
                }
            }

            float minTime = float.MaxValue;
            float maxTime = float.MinValue;
            for (int i = 0; i < comboPressTimes.Length; i++)
            {
                minTime = Mathf.Min(minTime, comboPressTimes[i]);
                maxTime = Mathf.Max(maxTime, comboPressTimes[i]);
            }

            if (maxTime - minTime <= data.ComboTolerance && !comboFired)
            {
                // Rechecks every token when the combo is about to fire, since an earlier press may
                // have been disabled since it was recorded.
                if (HasBlockedActionDisableToken(comboTokens))
                {
                    return;
                }

                comboFired = true;
                Trigger(core);
            }
        }

        /// <summary>
        /// Uses the same fallback rule as Combo: one token subscribes on Started, and zero or null
        /// subscribes nothing.
        /// </summary>
        private void SubscribeSequence()
        {
            List<InputTriggerToken> rawSequence = data.SequenceTokens;
            if (rawSequence == null || rawSequence.Count < 2)
            {
                Debug.LogWarning("[InputActionTrigger] Sequence 模式需要至少 2 个 Token，退化为 Single Started");
                if (rawSequence != null && rawSequence.Count == 1)
                {
                    SubscribeSingleFallback(rawSequence[0]);
                }

                return;
            }

            sequenceExpected = rawSequence.ToArray();
            sequenceIndex = 0;
            lastStepTime = 0f;
            sequenceMoveInput = Vector2.zero;
            sequenceButtonActions = new List<InputAction>();
            sequenceStartedCallbacks = new List<Action<InputAction.CallbackContext>>();

            // Repeated tokens such as [Attack, Attack, Jump] share one subscription;
            // ProcessSequenceToken compares against the current index, so one handler serves every
            // position of that token.
            foreach (InputTriggerToken token in sequenceExpected.Where(token => !InputTriggerTokenUtility.IsMoveToken(token)).Distinct())
            {
                InputAction action = FindAction(token);
                if (action == null)
                {
                    return;
                }

                InputTriggerToken capturedToken = token;
                Action<InputAction.CallbackContext> onStarted = _ => ProcessSequenceToken(capturedToken);
                action.started += onStarted;
                sequenceButtonActions.Add(action);
                sequenceStartedCallbacks.Add(onStarted);
            }

            if (sequenceExpected.Any(InputTriggerTokenUtility.IsMoveToken))
            {
                sequenceMoveAction = FindAction(InputTriggerToken.Move);
                if (sequenceMoveAction == null)
                {
                    return;
                }

                sequenceMoveAction.started += OnSequenceMoveCallback;
                sequenceMoveAction.performed += OnSequenceMoveCallback;
                sequenceMoveAction.canceled += OnSequenceMoveCallback;
            }

            subscribed = true;
        }

        /// <summary>
        /// Like UnsubscribeCombo, first tries the fallback teardown for one-token sequences, then
        /// removes stored lambdas by their parallel list index.
        /// </summary>
        private void UnsubscribeSequence()
        {
            UnsubscribeSingleFallback();

            if (sequenceButtonActions != null)
            {
                for (int i = 0; i < sequenceButtonActions.Count; i++)
                {
                    sequenceButtonActions[i].started -= sequenceStartedCallbacks[i];
                }
            }

            if (sequenceMoveAction != null)
            {
                sequenceMoveAction.started -= OnSequenceMoveCallback;
                sequenceMoveAction.performed -= OnSequenceMoveCallback;
                sequenceMoveAction.canceled -= OnSequenceMoveCallback;
            }

            sequenceMoveAction = null;
            sequenceButtonActions = null;
            sequenceStartedCallbacks = null;
            sequenceExpected = null;
            sequenceIndex = 0;
            lastStepTime = 0f;
            sequenceMoveInput = Vector2.zero;
        }

        /// <summary>
        /// With no sequence running, only the stored vector is kept current.
        /// </summary>
        private void OnSequenceMoveCallback(InputAction.CallbackContext ctx)
        {
            if (sequenceExpected == null || sequenceIndex >= sequenceExpected.Length)
            {
                sequenceMoveInput = ctx.ReadValue<Vector2>();
                return;
            }

            Vector2 newMoveInput = ctx.ReadValue<Vector2>();
            // Skips events whose vector has not changed, such as repeated performed events with
            // the same value.
            if (InputTriggerTokenUtility.Approximately(sequenceMoveInput, newMoveInput))
            {
                return;
            }

            Vector2 previousMoveInput = sequenceMoveInput;
            sequenceMoveInput = newMoveInput;

            InputTriggerToken expectedToken = sequenceExpected[sequenceIndex];
            InputTriggerToken firstToken = sequenceExpected[0];

            InputTriggerTokenUtility.CollectTriggeredMoveTokens(previousMoveInput, newMoveInput, InputPhase.Started, moveStartedTokens);

            // When the next expected step is a move token and AdvanceSequenceIndex reports that
            // the new vector moves past the current index, the expected token is processed as a
            // match.
            if (InputTriggerTokenUtility.IsMoveToken(expectedToken) && InputTriggerTokenUtility.AdvanceSequenceIndex(sequenceExpected, sequenceIndex, newMoveInput) > sequenceIndex)
            {
                ProcessSequenceToken(expectedToken);
                return;
            }

            // Otherwise a newly started direction counts as an input only when
            // reset-on-wrong-input is on; with it off, stray directions are ignored and progress
            // is kept.
            if (!data.ResetOnWrongInput || moveStartedTokens.Count == 0)
            {
                return;
            }

            // The chosen candidate goes through ProcessSequenceToken, which either matches it,
            // restarts at step 1 if it equals the first token, or resets.
            InputTriggerToken candidateToken = InputTriggerTokenUtility.PickSequenceCandidate(expectedToken, firstToken, moveStartedTokens);
            ProcessSequenceToken(candidateToken);
        }

        /// <summary>
        /// The timeout is checked before matching: if more than SequenceTimeout seconds passed
        /// since the last step, progress drops to 0 and the current token is judged from the start.
        /// With [Jump, Attack] and timeout 0.5, Jump at 10.0 then Attack at 10.7 resets, and Attack
        /// then fails to match Jump.
        /// </summary>
        private void ProcessSequenceToken(InputTriggerToken token)
        {
            if (sequenceExpected == null || sequenceIndex >= sequenceExpected.Length)
            {
                return;
            }

            if (data.EnableTimeout && sequenceIndex > 0 && Time.unscaledTime - lastStepTime > data.SequenceTimeout)
            {
                ResetSequence();
            }

            // A blocked token neither advances nor resets the sequence.
            if (IsActionBlockedByActionDisable(token, InputPhase.Started))
            {
                return;
            }

            if (token == sequenceExpected[sequenceIndex])
            {
                sequenceIndex++;
                lastStepTime = Time.unscaledTime;

                if (sequenceIndex >= sequenceExpected.Length)
                {
                    // At completion every token is rechecked; if any is now disabled, the sequence
                    // resets silently without firing.
                    if (HasBlockedActionDisableToken(sequenceExpected))
                    {
                        ResetSequence(true);
                        return;
                    }

                    // Broadcast while sequenceIndex equals the sequence length, before the silent
                    // reset, so listeners see the full count and no Reset event follows.
                    BroadcastSequenceProgress(SequenceProgressType.Completed);
                    SpawnParticle(data.VisualConfig?.CompleteParticlePrefab);
                    Trigger(core);
                    ResetSequence(true);
                }
                else
                {
                    BroadcastSequenceProgress(SequenceProgressType.StepCompleted);
                    SpawnParticle(data.VisualConfig?.StepParticlePrefab);
                }

                return;
            }

            if (!data.ResetOnWrongInput)
            {
                return;
            }

            // A wrong token resets progress, but if it equals the first token it counts as step 1:
            // [A, B] receiving A then A stays at step 1 instead of dropping to 0. This restart
            // path sends the progress event but spawns no step particle.
            ResetSequence();
            if (token == sequenceExpected[0])
            {
                sequenceIndex = 1;
                lastStepTime = Time.unscaledTime;
                BroadcastSequenceProgress(SequenceProgressType.StepCompleted);
            }
        }

        /// <summary>
        /// Sends a Reset event only when there was progress and the caller did not ask for silence,
        /// so resetting an idle sequence is quiet.
        /// </summary>
        private void ResetSequence(bool silent = false)
        {
            bool hadProgress = sequenceIndex > 0;
            sequenceIndex = 0;
            lastStepTime = 0f;

            if (!silent && hadProgress)
            {
                BroadcastSequenceProgress(SequenceProgressType.Reset);
            }
        }

        /// <summary>
        /// Always reacts to the Started edge, whatever data.Phase holds, and sets subscribed on
        /// success so OnAdd assigns an id and OnRemove runs. A missing action leaves both flags
        /// false.
        /// </summary>
        private void SubscribeSingleFallback(InputTriggerToken token)
        {
            singleFallbackToken = token;
            singleFallbackUsesMove = InputTriggerTokenUtility.IsMoveToken(token);
            singleFallbackSubscribed = false;

            if (singleFallbackUsesMove)
            {
                singleAction = FindAction(InputTriggerToken.Move);
                if (singleAction == null)
                {
                    return;
                }

                singleMoveInput = Vector2.zero;
                singleAction.started += OnSingleFallbackMoveCallback;
                singleAction.performed += OnSingleFallbackMoveCallback;
                singleAction.canceled += OnSingleFallbackMoveCallback;
                singleFallbackSubscribed = true;
                subscribed = true;
                return;
            }

            singleAction = FindAction(token);
            if (singleAction == null)
            {
                return;
            }

            singleAction.started += OnSingleFallbackButtonCallback;
            singleFallbackSubscribed = true;
            subscribed = true;
        }

        /// <summary>
        /// Returns at once when no fallback was set up, as for a normal multi-token combo or
        /// sequence.
        /// </summary>
        private void UnsubscribeSingleFallback()
        {
            if (!singleFallbackSubscribed || singleAction == null)
            {
                return;
            }

            if (singleFallbackUsesMove)
            {
                singleAction.started -= OnSingleFallbackMoveCallback;
                singleAction.performed -= OnSingleFallbackMoveCallback;
                singleAction.canceled -= OnSingleFallbackMoveCallback;
            }
            else
            {
                singleAction.started -= OnSingleFallbackButtonCallback;
            }

            singleAction = null;
            singleMoveInput = Vector2.zero;
            singleFallbackToken = default;
            singleFallbackUsesMove = false;
            singleFallbackSubscribed = false;
        }

        /// <summary>
        /// The stored vector is not updated when the press is blocked, because the method returns
        /// before the last line.
        /// </summary>
        private void OnSingleFallbackMoveCallback(InputAction.CallbackContext ctx)
        {
            Vector2 moveInput = ctx.ReadValue<Vector2>();

            if (InputTriggerTokenUtility.ShouldTriggerMoveToken(singleFallbackToken, InputPhase.Started, singleMoveInput, moveInput))
            {
                if (IsActionBlockedByActionDisable(singleFallbackToken, InputPhase.Started))
                {
                    return;
                }

                Trigger(core);
            }

            singleMoveInput = moveInput;
        }

        private void OnSingleFallbackButtonCallback(InputAction.CallbackContext ctx)
        {
            if (IsActionBlockedByActionDisable(singleFallbackToken, InputPhase.Started))
            {
                return;
            }

            Trigger(core);
        }

        /// <summary>
        /// Timeout fields are filled only for StepCompleted with timeout enabled and are 0
        /// otherwise; a step at 12.0 with timeout 0.8 sends an end time of 12.8 and a duration of
        /// 0.8.
        /// </summary>
        private void BroadcastSequenceProgress(SequenceProgressType type)
        {
            SequenceVisualConfig visualConfig = data.VisualConfig;
            if (visualConfig == null || !visualConfig.EnableVisual)
            {
                return;
            }

            float timeoutEndTime = 0;
            float timeoutDuration = 0;

            if (data.EnableTimeout && type == SequenceProgressType.StepCompleted)
            {
                timeoutDuration = data.SequenceTimeout;
                timeoutEndTime = Time.unscaledTime + timeoutDuration;
            }

            OnSequenceProgressEvent.Trigger(new SequenceProgressData(
                triggerId,
                sequenceExpected,
                sequenceIndex,
                timeoutEndTime,
                timeoutDuration,
                visualConfig,
                type,
                core ? core.transform : null
            ));
        }

        /// <summary>
        /// Spawns at the core's position through the asset manager's Generic pool; a missing prefab
        /// or core skips the spawn.
        /// </summary>
        private void SpawnParticle(GameObject prefab)
        {
            if (prefab == null || core == null)
            {
                return;
            }

            AssetsManager.Spawn(prefab, core.transform.position, PoolType.Generic);
        }

        /// <summary>
        /// Builds the path "Gameplay/" plus the token's action name and looks it up in the input
        /// manager's action asset. It logs and returns null when the action is not found, and
        /// callers treat null as a failed subscription. It requires the input manager to be
        /// initialized, which OnAdd checks first.
        /// </summary>
        private static InputAction FindAction(InputTriggerToken token)
        {
            string actionName = "Gameplay/" + InputTriggerTokenUtility.GetGameplayActionName(token);
            InputAction action = POBInputManager.Instance.InputSetting.actions.FindAction(actionName);
            if (action == null)
            {
                Debug.LogError($"[InputActionTrigger] 找不到 InputAction: {actionName}");
            }
            return action;
        }

        /// <summary>
        /// Tests started before canceled and treats any other context as Performed.
        /// </summary>
        private static InputPhase GetPhase(InputAction.CallbackContext ctx)
        {
            if (ctx.started)
            {
                return InputPhase.Started;
            }

            if (ctx.canceled)
            {
                return InputPhase.Cancelled;
            }

            return InputPhase.Performed;
        }

        /// <summary>
        /// Releases are never blocked, so cancel handling always clears state. Tokens without a
        /// disable mask, or a core whose root has no Player component, count as not blocked.
        /// </summary>
        private bool IsActionBlockedByActionDisable(InputTriggerToken token, InputPhase phase)
        {
            if (phase == InputPhase.Cancelled)
            {
                return false;
            }

            if (!TryGetActionDisableMask(token, out PlayerActionDisableMask mask))
            {
                return false;
            }

            if (core == null || core.Root == null || !core.Root.TryGetComponent(out Player player))
            {
                return false;
            }

            return player.IsActionDisabled(mask);
        }

        /// <summary>
        /// Returns true as soon as any token is blocked for Started; a null list counts as not
        /// blocked.
        /// </summary>
        private bool HasBlockedActionDisableToken(IReadOnlyList<InputTriggerToken> tokens)
        {
            if (tokens == null)
            {
                return false;
            }

            for (int i = 0; i < tokens.Count; i++)
            {
                if (IsActionBlockedByActionDisable(tokens[i], InputPhase.Started))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Only Jump, Dash, Attack and Interact map to a mask, with Interact mapping to the
        /// Interaction flag; every other token yields None and returns false.
        /// </summary>
        private static bool TryGetActionDisableMask(InputTriggerToken token, out PlayerActionDisableMask mask)
        {
            switch (token)
            {
                case InputTriggerToken.Jump:
                    mask = PlayerActionDisableMask.Jump;
                    break;
                case InputTriggerToken.Dash:
                    mask = PlayerActionDisableMask.Dash;
                    break;
                case InputTriggerToken.Attack:
                    mask = PlayerActionDisableMask.Attack;
                    break;
                case InputTriggerToken.Interact:
                    mask = PlayerActionDisableMask.Interaction;
                    break;
                default:
                    mask = PlayerActionDisableMask.None;
                    break;
            }

            return mask != PlayerActionDisableMask.None;
        }

        /// <summary>
        /// A null core is never treated as a player core.
        /// </summary>
        private static bool IsPlayerCore(Core ownerCore)
        {
            return ownerCore != null && ownerCore.IsPlayer;
        }
    }
}
