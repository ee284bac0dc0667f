/*
 * Runs the startup loading screen. It fades in a canvas and types out status lines with a
 * scrambling-letter effect while the menu-critical assets load at the same time, then crossfades
 * to a press-any-key prompt. The shared loadFinish flag is set whenever loading ends, whether it
 * succeeded or failed. When the typing loop sees that flag, it finishes the remaining text within
 * completionMaxSeconds. A key press, or the error path in Play, goes through HandleAnyInput. That
 * method cancels the shared token, tries to open the start panel, and either re-arms input for a
 * retry or fades the prompt out and destroys this object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using DALROVO.POBUtilities;


namespace DALROVO
{
    public class LoadingManager : MonoBehaviour
    {
        [SerializeField]
        private CanvasGroup blackBG;
        [SerializeField]
        private CanvasGroup loadingCanvasGroup;
        [SerializeField]
        private TextMeshProUGUI loadingText;
        [SerializeField]
        private TextMeshProUGUI loadingDots;
        [SerializeField]
        private CanvasGroup anyInputPanelGroup;
        [SerializeField]
        private TextMeshProUGUI anyInputText;
        [SerializeField]
        private float accelerateProgress = 8;

        [SerializeField]
        private float initialDelayBetweenCharacters = .02f;
        [SerializeField]
        private float acceleratedDelayBetweenCharacters = .004f;
        [SerializeField]
        private float finalDelayBetweenCharacters = .035f;
        [SerializeField]
        private float initialDelayBetweenLines = .04f;
        [SerializeField]
        private float acceleratedDelayBetweenLines = .012f;
        [SerializeField]
        private float finalDelayBetweenLines = .15f;
        /// <summary>
        /// If the unscaled normal sequence would run longer than this, LoadText shrinks every
        /// normal-phase delay by one factor so the sequence fits. A value of zero or less leaves
        /// the timing unscaled.
        /// </summary>
        [SerializeField]
        private float normalTextSequenceTargetSeconds = 2.75f;
        /// <summary>
        /// Total time allowed, final hold included, to reveal whatever text remains once loading
        /// has finished.
        /// </summary>
        [SerializeField]
        private float completionMaxSeconds = .35f;
        /// <summary>
        /// The part of the completion budget reserved for keeping the finished text on screen. It
        /// is capped at completionMaxSeconds.
        /// </summary>
        [SerializeField]
        private float completionFinalLineMinVisibleSeconds = .1f;
        [SerializeField]
        private float completionPromptFadeSeconds = .25f;
        /// <summary>
        /// Number of random characters a letter cycles through before it settles, set separately
        /// for the initial, accelerated and final phases.
        /// </summary>
        [SerializeField]
        private int initCharChangeCount = 2;
        [SerializeField]
        private int accCharChangeCount = 1;
        [SerializeField]
        private int finalCharChangeCount = 3;
        [SerializeField]
        private float dotAnimationInterval = 0.5f;

        private string[] textLines;
        /// <summary>
        /// A single action for all button presses. It only listens after
        /// ReadyForListeningForAnyInput enables it, and it is disabled again once input is handled
        /// or the object is destroyed.
        /// </summary>
        private readonly InputAction anyInputAction = CreateAnyInputAction();
        /// <summary>
        /// Written by LoadConfigsAsync's finally block, by the 120 s wait timeout and by Play's
        /// error path. The typing code polls it to switch to completion pacing.
        /// </summary>
        private bool loadFinish;
        /// <summary>
        /// Multiplier (at most 1) applied to every normal-phase character and line delay. LoadText
        /// computes it.
        /// </summary>
        private float normalTextTimingScale = 1f;
        /// <summary>
        /// Real-time seconds the critical asset load took. It is written only when the load
        /// succeeds.
        /// </summary>
        public static float LoadingTime;

        /// <summary>
        /// Pool for the scramble effect: every distinct non-punctuation character that appears in
        /// the current textLines.
        /// </summary>
        private string allAvailableChars;
        private string activeLanguageCode;

        /// <summary>
        /// Cancelled by HandleAnyInput and OnDestroy. Cancelling it stops the fades, the typing,
        /// the dots animation and the rest of Play.
        /// </summary>
        private CancellationTokenSource _cts;
        /// <summary>
        /// Prevents the same input from being handled twice. It goes back to false when the start
        /// panel fails to open, so a later press can retry.
        /// </summary>
        private bool inputHandled;
        private float loadingTextStartedAt;
        private Tween anyInputFadeOutTween;

        /// <summary>
        /// Pacing for the completion phase. CalculateCompletionTiming always sets CharacterDelay
        /// and LineDelay to the same per-unit delay. FinalHoldSeconds is the wait after the last
        /// character.
        /// </summary>
        private readonly struct CompletionTiming
        {
            public readonly float CharacterDelay;
            public readonly float LineDelay;
            public readonly float FinalHoldSeconds;

            public CompletionTiming(float characterDelay, float lineDelay, float finalHoldSeconds)
            {
                CharacterDelay = characterDelay;
                LineDelay = lineDelay;
                FinalHoldSeconds = finalHoldSeconds;
            }
        }

        private static InputAction CreateAnyInputAction()
        {
            return new InputAction("AnyInput", InputActionType.Button, "*/<Button>", "press");
        }

        /// <summary>
        /// The handler is subscribed here, but the action stays disabled until loading is ready.
        /// Localization is applied before the language code is read, because LoadText and the dots
        /// text both depend on that code. A failure to disable effects is only logged. Play is then
        /// started without being awaited.
        /// </summary>
        void Start()
        {
            StartupLoadingProfiler.BeginRun("LoadingManager.Start");
            _cts = new CancellationTokenSource();
            anyInputAction.performed += OnAnyInput;

            BootSavePreloader.EnsureCompleted();
            RuntimeUserSettings.ApplyLocalizationWhenReady();
            activeLanguageCode = RuntimeUserSettings.GetLanguageCodeForLoadingText();
            try
            {
                ConfigLoadSingleton<LoadAssets>.Current.SetAllFeatureActive(false);
            }
            catch (Exception effectsException)
            {
                Debug.LogWarning($"[LoadingManager] Optional effects unavailable: {effectsException}");
            }
            Play().Forget();
        }
        /// <summary>
        /// Cancelling before disposing makes any pending awaits end with
        /// OperationCanceledException. Play and the dots loop treat that as a normal exit.
        /// </summary>
        void OnDestroy()
        {
            Tween anyInputFadeOutTween = this.anyInputFadeOutTween;
            if (anyInputFadeOutTween != null)
                anyInputFadeOutTween.Kill();
            this.anyInputFadeOutTween = null;
            anyInputAction.performed -= OnAnyInput;
            anyInputAction.Disable();
            _cts?.Cancel();
            _cts?.Dispose();
        }
        async UniTaskVoid Play()
        {
            // Reading Task starts the config load at this point, so it runs alongside the fade-in.
            // The catch block can await the same task again without starting a second load.
            var loadConfigTask = new AsyncLazy(LoadConfigsAsync).Task;

            try
            {
                {
                    // The screen starts fully black. PlayLoadingSequenceAsync later fades this
                    // cover out.
                    blackBG.alpha = 1;
                    await loadingCanvasGroup.DOFade(1, .5f).SetUpdate(true).WithCancellation(_cts.Token);
                    loadingText.text = "";
                    anyInputPanelGroup.alpha = 0;
                    var loadingSequenceTask = StartupLoadingProfiler.ProfileAsync(
                        "LoadingSequence",
                        () => PlayLoadingSequenceAsync(_cts.Token));
                    // Both the text sequence and the config load must complete. After 120 s of
                    // real time a TimeoutException is thrown, which the general catch below
                    // handles. On success the prompt is already visible, so the only thing left is
                    // to enable input.
                    await UniTask.WhenAll(loadingSequenceTask, loadConfigTask).Timeout(TimeSpan.FromSeconds(120), DelayType.Realtime);
                    ReadyForListeningForAnyInput();
                }
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception ex)
            {
                // Any other failure, a timeout included, is logged. The screen is then forced into
                // the prompt state and the start panel is tried immediately. Cancellation is
                // caught above and ignored, because HandleAnyInput or OnDestroy has already taken
                // over.
                Debug.LogError($"[LoadingManager] Unexpected error during loading: {ex.Message}\n{ex.StackTrace}");
                try
                {
                    // On a non-timeout error, this waits for the config load to settle so assets
                    // are as loaded as they will get before the panel opens. A timeout skips the
                    // wait. Errors from the load are only logged.
                    if (!(ex is TimeoutException))
                        await loadConfigTask;
                }
                catch (Exception configException)
                {
                    Debug.LogException(configException);
                }
                // The !this check uses Unity's destroyed-object test. Nothing more is done if the
                // object is gone or input has already cancelled the token.
                if (!this || _cts.IsCancellationRequested)
                    return;

                loadFinish = true;
                if (blackBG)
                {
                    blackBG.alpha = 0;
                }
                if (loadingCanvasGroup)
                {
                    loadingCanvasGroup.alpha = 0;
                }
                if (anyInputPanelGroup)
                {
                    anyInputPanelGroup.alpha = 1;
                }
                ReadyForListeningForAnyInput();
                // Opens the start panel without waiting for a key. If that fails, HandleAnyInput
                // re-enables the action, so the next button press retries.
                HandleAnyInput();
            }
        }

        /// <summary>
        /// The exception is rethrown so Play's WhenAll fails and takes the error path. The finally
        /// block sets loadFinish on both success and failure, so the typing never waits on a load
        /// that died. The icon preload is started but not awaited here.
        /// </summary>
        async UniTask LoadConfigsAsync()
        {
            var startTime = Time.realtimeSinceStartup;
            try
            {
                await StartupLoadingProfiler.ProfileAsync(
                    "LoadingManager.LoadConfigsAsync",
                    POBAssets.LoadMenuCriticalAsync);
                WeaponCatalogIconPreloader.StartPreload();
                LoadingTime = Time.realtimeSinceStartup - startTime;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[LoadingManager] LoadConfigsAsync failed: {ex.Message}\n{ex.StackTrace}");
                throw;
            }
            finally
            {
                loadFinish = true;
                StartupLoadingProfiler.MarkOnce("LoadFinishSet");
            }
        }

        /// <summary>
        /// Fades the black cover out, starts the dots, builds the lines and types them. It then
        /// waits for loadFinish for up to 120 s and crossfades the loading text into the prompt.
        /// </summary>
        async UniTask PlayLoadingSequenceAsync(CancellationToken ct)
        {
            await blackBG.DOFade(0, .5f).SetUpdate(true).WithCancellation(ct);
            AnimateLoadingDotsAsync(ct).Forget();
            // LoadText must run before DisplayTextLinesAsync, because it sets textLines, the
            // scramble pool and normalTextTimingScale.
            LoadText();
            loadingTextStartedAt = Time.unscaledTime;

            await DisplayTextLinesAsync(ct);
            // TimeoutWithoutException returns true only when the 120 s elapsed before loadFinish
            // became true.
            if (await UniTask.WaitUntil(() => loadFinish, cancellationToken: ct)
                    .TimeoutWithoutException(TimeSpan.FromSeconds(120)))
            {
                Debug.LogError("[LoadingManager] Load timeout after 120s, forcing continue...");
                loadFinish = true;
            }

            try
            {
                anyInputText.text = LocalizationUtilities.GetText(POBAssets.TextConfig.UIContent, "PressAnyKey");

                float fadeDuration = loadFinish ? completionPromptFadeSeconds : .5f;
                // The loading group fades out while the prompt fades in over the same duration,
                // both on unscaled time.
                await UniTask.WhenAll(
                    loadingCanvasGroup.DOFade(0, fadeDuration).SetUpdate(true).WithCancellation(ct),
                    anyInputPanelGroup.DOFade(1, fadeDuration).SetUpdate(true).WithCancellation(ct)
                );
            }
            catch (OperationCanceledException)
            {
                // Cancellation is rethrown so Play ends quietly. Other transition errors are only
                // logged, so Play still enables input afterwards.
                throw;
            }
            catch (Exception ex)
            {
                Debug.LogError($"[LoadingManager] Error during transition: {ex.Message}\n{ex.StackTrace}");
            }
        }

        /// <summary>
        /// Once the start panel has opened, inputHandled stays true, so the action is never
        /// re-armed after that.
        /// </summary>
        void ReadyForListeningForAnyInput()
        {
            StartupLoadingProfiler.MarkReadyForInput();
            if (!inputHandled)
                anyInputAction.Enable();
        }

        /// <summary>
        /// Both singletons are used by TryOpenStartPanel, so missing either one counts as a failed
        /// open rather than an exception.
        /// </summary>
        bool CanOpenStartPanel()
        {
            if (PanelManager.Instance == null)
            {
                Debug.LogError("[LoadingManager] Cannot open StartPanel: PanelManager is not ready.");
                return false;
            }

            if (CameraManager.Instance == null || CameraManager.Instance.MainCamera == null)
            {
                Debug.LogError("[LoadingManager] Cannot open StartPanel: CameraManager/MainCamera is not ready.");
                return false;
            }

            return true;
        }

        /// <summary>
        /// With the "press" interaction, performed fires on button down. Other phases are ignored.
        /// </summary>
        void OnAnyInput(InputAction.CallbackContext context)
        {
            if (!context.performed)
                return;

            HandleAnyInput();
        }

        /// <summary>
        /// The handler marks itself handled and disables input first, so presses arriving during
        /// the open are dropped. Cancelling the token stops the typing, the dots and the fades.
        /// DOKill with complete false leaves every alpha wherever it currently is.
        /// </summary>
        void HandleAnyInput()
        {
            if (inputHandled)
                return;

            inputHandled = true;
            anyInputAction.Disable();

            _cts?.Cancel();

            if (loadingCanvasGroup)
            {
                loadingCanvasGroup.DOKill(complete: false);
            }
            if (anyInputPanelGroup)
            {
                anyInputPanelGroup.DOKill(complete: false);
            }
            if (blackBG)
            {
                blackBG.DOKill(complete: false);
            }

            bool startPanelOpened = false;
            try
            {
                startPanelOpened = TryOpenStartPanel();
            }
            catch (Exception e)
            {
                StartupLoadingProfiler.RecordStartPanelOpen(false);
                Debug.LogError($"[LoadingManager] Error in OnAnyInput: {e.Message}\n{e.StackTrace}");
            }

            // If the open fails, the handler reverts to unhandled and listens again. The token
            // stays cancelled, so the loading animation does not resume.
            if (!startPanelOpened)
            {
                inputHandled = false;
                ReadyForListeningForAnyInput();
                return;
            }

            // With no prompt group there is nothing to fade, so the loader is removed at once.
            if (!anyInputPanelGroup)
            {
                Destroy(gameObject);
                return;
            }

            anyInputPanelGroup.interactable = false;
            anyInputPanelGroup.blocksRaycasts = false;

            // StartPanel is already visible at this point. Do not make the
            // loading prompt block gameplay input for a hidden fade-out.
            anyInputFadeOutTween?.Kill();
            // The fade runs on unscaled time. SetLink kills it if the GameObject is destroyed
            // first. OnComplete destroys the loader, and OnKill clears the field in both the
            // completed and the killed case.
            anyInputFadeOutTween = anyInputPanelGroup.DOFade(0, .3f).SetEase(Ease.OutSine).SetUpdate(true).SetLink(gameObject, LinkBehaviour.KillOnDestroy).OnComplete(() =>
            {
                Destroy(gameObject);
            }).OnKill(() =>
            {
                anyInputFadeOutTween = null;
            });
        }

        /// <summary>
        /// Returns false, recording the failure with the profiler, when a prerequisite is missing
        /// or the panel registry refuses the open. The camera is enabled only after the panel
        /// opens. Platform setup errors are logged but do not undo the success. The profiler run
        /// ends only on success.
        /// </summary>
        bool TryOpenStartPanel()
        {
            if (!CanOpenStartPanel())
            {
                StartupLoadingProfiler.RecordStartPanelOpen(false);
                return false;
            }

            try
            {
                ConfigLoadSingleton<LoadAssets>.Current.SetAllFeatureActive(false);
            }
            catch (Exception effectsException)
            {
                Debug.LogWarning($"[LoadingManager] Optional effects unavailable: {effectsException}");
            }

            if (!PanelManager.Instance.OpenRegisteredPanel(POBPanelKey.StartPanel))
            {
                StartupLoadingProfiler.RecordStartPanelOpen(false);
                return false;
            }

            CameraManager.Instance.MainCamera.enabled = true;
            try
            {
                PlatformServiceFactory.Instance.Initialize();
                PlatformUiClassResolver.Refresh();
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[LoadingManager] Platform initialization skipped: {ex}");
            }
            StartupLoadingProfiler.RecordStartPanelOpen(true);
            StartupLoadingProfiler.EndRunAndLog();
            return true;
        }

        /// <summary>
        /// Types the lines in three phases chosen by index. loadFinish is checked before each line,
        /// after each character and during the delay between lines. Whenever it is seen, the method
        /// hands off to the completion routines from the exact point where it stopped. With 22
        /// lines: 0 to 2 are initial, 3 to 18 accelerated (i &lt; 19), and 19 to 21 final.
        /// </summary>
        async UniTask DisplayTextLinesAsync(CancellationToken ct)
        {
            for (int i = 0; i < textLines.Length; i++)
            {
                if (loadFinish)
                {
                    // Zero, because no part of line i has been printed yet.
                    var timing = CalculateCompletionTimingForRemaining(currentLineRemainingCharacterCount: 0, remainingStartIndex: i);
                    await DisplayRemainingLinesAfterLoadFinishAsync(i, timing, ct);
                    return;
                }
                string line = textLines[i];
                float currentCharacterDelay;
                float currentLineDelay;
                int changeCount;

                if (i < textLines.Length / accelerateProgress)
                {
                    currentCharacterDelay = initialDelayBetweenCharacters * normalTextTimingScale;
                    currentLineDelay = initialDelayBetweenLines * normalTextTimingScale;
                    changeCount = initCharChangeCount;
                }
                else if (i < textLines.Length - 3)
                {
                    currentCharacterDelay = acceleratedDelayBetweenCharacters * normalTextTimingScale;
                    currentLineDelay = acceleratedDelayBetweenLines * normalTextTimingScale;
                    changeCount = accCharChangeCount;
                }
                else
                {
                    currentCharacterDelay = finalDelayBetweenCharacters * normalTextTimingScale;
                    currentLineDelay = finalDelayBetweenLines * normalTextTimingScale;
                    changeCount = finalCharChangeCount;
                }

                for (int j = 0; j < line.Length; j++)
                {
                    await DisplayCharacterWithEffectAsync(line[j], changeCount, currentCharacterDelay, ct);
                    if (loadFinish)
                    {
                        int remainingCharacterStartIndex = j + 1;
                        // Example: a 30-character line stopped after j = 9 gives a start index of
                        // 10 and 20 characters left. The untouched lines begin at i + 1.
                        var timingDuringCurrentLine = CalculateCompletionTimingForRemaining(line.Length - remainingCharacterStartIndex, i + 1);
                        await DisplayCurrentLineRemainderAfterLoadFinishAsync(line, remainingCharacterStartIndex, timingDuringCurrentLine, ct);
                        await DisplayRemainingLinesAfterLoadFinishAsync(i + 1, timingDuringCurrentLine, ct);
                        return;
                    }
                }
                loadingText.text += "\n";

                if (await DelayOrLoadFinishAsync(currentLineDelay, ct))
                {
                    var timingAfterLoadFinish = CalculateCompletionTimingForRemaining(currentLineRemainingCharacterCount: 0, remainingStartIndex: i + 1);
                    await DisplayRemainingLinesAfterLoadFinishAsync(i + 1, timingAfterLoadFinish, ct);
                    return;
                }
            }
        }

        /// <summary>
        /// Prints the rest of the interrupted line without scrambling, one CharacterDelay per
        /// character, then ends the line.
        /// </summary>
        async UniTask DisplayCurrentLineRemainderAfterLoadFinishAsync(string line, int startCharacterIndex, CompletionTiming timing, CancellationToken ct)
        {
            for (int i = startCharacterIndex; i < line.Length; i++)
            {
                loadingText.text += line[i];
                await DelayCompletionAsync(timing.CharacterDelay, ct);
            }

            loadingText.text += "\n";
        }

        /// <summary>
        /// Lines before the final one are appended whole, each followed by LineDelay. The final
        /// line is typed character by character, then the hold runs. If startIndex is past the
        /// final line, only the hold runs.
        /// </summary>
        async UniTask DisplayRemainingLinesAfterLoadFinishAsync(int startIndex, CompletionTiming timing, CancellationToken ct)
        {
            if (textLines == null || textLines.Length == 0)
                return;

            int finalLineIndex = textLines.Length - 1;
            for (int i = startIndex; i < finalLineIndex; i++)
            {
                loadingText.text += textLines[i] + "\n";
                await DelayCompletionAsync(timing.LineDelay, ct);
            }

            if (startIndex <= finalLineIndex)
            {
                string finalLine = textLines[finalLineIndex];
                for (int i = 0; i < finalLine.Length; i++)
                {
                    loadingText.text += finalLine[i];
                    await DelayCompletionAsync(timing.CharacterDelay, ct);
                }
            }

            await DelayCompletionAsync(timing.FinalHoldSeconds, ct);
        }

        /// <summary>
        /// Polls every Update frame on unscaled time and returns true as soon as loadFinish is set,
        /// so the caller can switch pacing early. A non-positive delay returns the current flag
        /// without yielding.
        /// </summary>
        async UniTask<bool> DelayOrLoadFinishAsync(float delaySeconds, CancellationToken ct)
        {
            if (loadFinish)
                return true;

            if (delaySeconds <= 0f)
                return loadFinish;

            float endTime = Time.unscaledTime + delaySeconds;
            while (!loadFinish && Time.unscaledTime < endTime)
            {
                await UniTask.Yield(PlayerLoopTiming.Update, ct);
            }

            return loadFinish;
        }

        /// <summary>
        /// Counts units the same way the completion routines spend time. That is the characters
        /// left in the current line, plus the final line's characters if it has not started, plus
        /// one delay for each intermediate line.
        /// </summary>
        CompletionTiming CalculateCompletionTimingForRemaining(int currentLineRemainingCharacterCount, int remainingStartIndex)
        {
            int remainingCharacterCount = Mathf.Max(0, currentLineRemainingCharacterCount) + CountFinalLineCharacters(remainingStartIndex);
            int remainingLineCount = CountIntermediateLineDelays(remainingStartIndex);
            return CalculateCompletionTiming(remainingCharacterCount, remainingLineCount, completionMaxSeconds, completionFinalLineMinVisibleSeconds);
        }

        int CountFinalLineCharacters(int remainingStartIndex)
        {
            if (textLines == null || textLines.Length == 0)
                return 0;

            int finalLineIndex = textLines.Length - 1;
            if (remainingStartIndex > finalLineIndex)
                return 0;

            return textLines[finalLineIndex].Length;
        }

        /// <summary>
        /// Intermediate lines exclude the final line. With 22 lines and start 10, that is 21 - 10 =
        /// 11.
        /// </summary>
        int CountIntermediateLineDelays(int remainingStartIndex)
        {
            if (textLines == null || textLines.Length == 0)
                return 0;

            int finalLineIndex = textLines.Length - 1;
            return Mathf.Max(0, finalLineIndex - remainingStartIndex);
        }

        /// <summary>
        /// Splits the budget evenly across the units. For example, budget 0.35 minus hold 0.1
        /// leaves 0.25. With 39 characters and 11 lines that is 50 units, so each delay is 0.005 s.
        /// Negative inputs are treated as zero.
        /// </summary>
        static CompletionTiming CalculateCompletionTiming(int remainingCharacterCount, int remainingLineCount, float completionMaxSeconds, float finalLineMinVisibleSeconds)
        {
            float budget = Mathf.Max(0f, completionMaxSeconds);
            float finalHoldSeconds = Mathf.Min(Mathf.Max(0f, finalLineMinVisibleSeconds), budget);
            float revealBudget = Mathf.Max(0f, budget - finalHoldSeconds);
            int remainingUnits = Mathf.Max(0, remainingCharacterCount) + Mathf.Max(0, remainingLineCount);
            // With nothing left to reveal, only the final hold remains.
            if (remainingUnits == 0)
                return new CompletionTiming(0f, 0f, finalHoldSeconds);

            float delay = revealBudget / remainingUnits;
            return new CompletionTiming(delay, delay, finalHoldSeconds);
        }

        /// <summary>
        /// The true argument makes the delay ignore Time.timeScale. Non-positive delays complete
        /// immediately.
        /// </summary>
        static UniTask DelayCompletionAsync(float delaySeconds, CancellationToken ct)
        {
            return delaySeconds <= 0f
                ? UniTask.CompletedTask
                : UniTask.Delay(TimeSpan.FromSeconds(delaySeconds), true, PlayerLoopTiming.Update, ct);
        }

        /// <summary>
        /// Punctuation and spaces appear at once, followed by the full delay. Any other character
        /// appears as a placeholder slot that shows changeCount random pool characters, each for
        /// duration / changeCount. For example, 0.02 s with 2 changes gives 0.01 s each. The loop
        /// stops early if loadFinish turns true.
        /// </summary>
        async UniTask DisplayCharacterWithEffectAsync(char finalChar, int changeCount, float duration, CancellationToken ct)
        {
            if (".,!?;:'\"()[]{}<>- ".Contains(finalChar))
            {
                loadingText.text += finalChar;
                if (await DelayOrLoadFinishAsync(duration, ct))
                    return;
            }
            else
            {
                loadingText.text += " ";
                // With no time or no changes to spend, the real character replaces the placeholder
                // straight away, with no wait.
                if (changeCount <= 0 || duration <= 0f)
                {
                    loadingText.text = loadingText.text.Substring(0, loadingText.text.Length - 1) + finalChar;
                    return;
                }

                float delayBetweenChanges = duration / changeCount;
                for (int j = 0; j < changeCount; j++)
                {
                    char tempChar = allAvailableChars[UnityEngine.Random.Range(0, allAvailableChars.Length)];
                    loadingText.text = loadingText.text.Substring(0, loadingText.text.Length - 1) + tempChar;
                    if (await DelayOrLoadFinishAsync(delayBetweenChanges, ct))
                        break;
                }

                // The slot always ends on the real character, even when the scramble was cut
                // short.
                loadingText.text = loadingText.text.Substring(0, loadingText.text.Length - 1) + finalChar;
            }
        }

        /// <summary>
        /// Cycles the dots every dotAnimationInterval of unscaled time until the token is
        /// cancelled. The finally block restores the plain base text.
        /// </summary>
        async UniTaskVoid AnimateLoadingDotsAsync(CancellationToken ct)
        {
            string loadingBaseText = GetLoadingDotsBaseText();
            int dotCount = 0;
            try
            {
                while (!ct.IsCancellationRequested)
                {
                    // dotCount % 4 produces zero, one, two or three dots in turn.
                    loadingDots.text = loadingBaseText + new string('.', dotCount % 4);
                    dotCount++;
                    await UniTask.Delay(TimeSpan.FromSeconds(dotAnimationInterval), true, PlayerLoopTiming.Update, ct);
                }
            }
            catch (OperationCanceledException)
            {
            }
            finally
            {
                loadingDots.text = loadingBaseText;
            }
        }

        string GetLoadingDotsBaseText()
        {
            return IsChineseLanguage(activeLanguageCode) ? "加载中" : "Loading";
        }

        /// <summary>
        /// Chooses the line set by language. The random figures are generated once, on each call.
        /// The method then builds the scramble pool and computes the timing scale that the typing
        /// loop uses.
        /// </summary>
        void LoadText()
        {
            if (IsChineseLanguage(activeLanguageCode))
            {
                textLines = new[]
                {
                    $"初始化系统：P-O-B",
                    $"协议：<月之蚀>激活",
                    $"DNA序列对齐：{GetRandomPercentage()}%",
                    $"神经元同步率：{GetRandomPercentage(49.9f, 99.9f)}%",
                    $"生物技术集成：第一阶段完成",
                    $"生命体征：稳定",
                    $"人工智能核心：在线",
                    $"同步率：{GetRandomPercentage()}%",
                    $"能量水平：最佳",
                    $"组织再生：{GetRandomPercentage()}%",
                    $"脑界面：已接入",
                    $"纳米机器部署：{GetRandomPercentage()}%",
                    $"系统完整性：安全",
                    $"月：同步完成",
                    $"系统诊断：{GetRandomInt()} 完成",
                    $"纳米机器人群：活跃",
                    $"赛博反馈回路：稳定",
                    $"基因组分析：{GetRandomInt()}",
                    $"量子核心：稳定",
                    $"细胞重建：{GetRandomInt()}",
                    $"感官网络：运作中",
                    $"月：等-待-指-令......"
                };
            }
            else
            {
                textLines = new[]
                {
                    $"Initializing System: P-O-B",
                    $"Protocol<Lunar Eclipse>: Activation",
                    $"DNA Sequence Alignment: {GetRandomPercentage()}%",
                    $"Neuron Sync Rate: {GetRandomPercentage(49.9f, 99.9f)}%",
                    $"Biotech Integration: Phase 1 Complete",
                    $"Vital Signs: Stable",
                    $"Artificial Intelligence Core: Online",
                    $"Synchronization Ratio: {GetRandomPercentage()}%",
                    $"Energy Levels: Optimal",
                    $"Tissue Regeneration: {GetRandomPercentage()}%",
                    $"Cerebral Interface: Engaged",
                    $"Nanomachine Deployment: {GetRandomPercentage()}%",
                    $"System Integrity: Secure",
                    $"Yue: Synchronization Complete",
                    $"System Diagnostics: {GetRandomInt()} Complete",
                    $"Nanobot Swarm: Active",
                    $"Cybernetic Feedback Loop: Stable",
                    $"Genomic Analysis: {GetRandomInt()}",
                    $"Quantum Core: Stable",
                    $"Cellular Reconstruction: {GetRandomInt()}",
                    $"Sensory Network: Operational",
                    $"Yue: Awaiting Orders ......"
                };
            }

            // The HashSet removes duplicates. Order does not matter, because characters are picked
            // at random. The excluded set matches the one DisplayCharacterWithEffectAsync shows
            // directly, plus newline.
            HashSet<char> uniqueCharacters = new HashSet<char>();
            foreach (var line in textLines)
            {
                foreach (char character in line)
                {
                    if (!".,!?;:'\"()[]{}<>- \n".Contains(character))
                    {
                        uniqueCharacters.Add(character);
                    }
                }
            }
            allAvailableChars = new string(uniqueCharacters.ToArray());
            normalTextTimingScale = CalculateNormalTextTimingScale(
                textLines,
                accelerateProgress,
                normalTextSequenceTargetSeconds,
                initialDelayBetweenCharacters,
                acceleratedDelayBetweenCharacters,
                finalDelayBetweenCharacters,
                initialDelayBetweenLines,
                acceleratedDelayBetweenLines,
                finalDelayBetweenLines);
        }

        /// <summary>
        /// Returns a factor of at most 1 that brings the normal sequence down to the target, and
        /// never speeds it past the base pace. For example, a 5.5 s base and a 2.75 s target give
        /// 0.5. The result is 1 when the target is non-positive or the base already fits.
        /// </summary>
        static float CalculateNormalTextTimingScale(
            IReadOnlyList<string> lines,
            float accelerateProgress,
            float targetSeconds,
            float initialCharacterDelay,
            float acceleratedCharacterDelay,
            float finalCharacterDelay,
            float initialLineDelay,
            float acceleratedLineDelay,
            float finalLineDelay)
        {
            if (targetSeconds <= 0f)
                return 1f;

            float baseDurationSeconds = CalculateNormalTextSequenceSeconds(
                lines,
                accelerateProgress,
                initialCharacterDelay,
                acceleratedCharacterDelay,
                finalCharacterDelay,
                initialLineDelay,
                acceleratedLineDelay,
                finalLineDelay,
                timingScale: 1f);

            if (baseDurationSeconds <= targetSeconds || baseDurationSeconds <= 0f)
                return 1f;

            return Mathf.Clamp01(targetSeconds / baseDurationSeconds);
        }

        /// <summary>
        /// Sums (characters × character delay + line delay) × scale over all lines. Counting only
        /// characters works because both punctuation and scrambled letters spend one full character
        /// delay each. Time spent waiting for frames is not modelled.
        /// </summary>
        static float CalculateNormalTextSequenceSeconds(
            IReadOnlyList<string> lines,
            float accelerateProgress,
            float initialCharacterDelay,
            float acceleratedCharacterDelay,
            float finalCharacterDelay,
            float initialLineDelay,
            float acceleratedLineDelay,
            float finalLineDelay,
            float timingScale)
        {
            if (lines == null || lines.Count == 0)
                return 0f;

            float normalizedTimingScale = Mathf.Max(0f, timingScale);
            float totalDurationSeconds = 0f;
            for (int i = 0; i < lines.Count; i++)
            {
                GetNormalTextLineTiming(
                    i,
                    lines.Count,
                    accelerateProgress,
                    initialCharacterDelay,
                    acceleratedCharacterDelay,
                    finalCharacterDelay,
                    initialLineDelay,
                    acceleratedLineDelay,
                    finalLineDelay,
                    out float characterDelay,
                    out float lineDelay);
                int characterCount = lines[i]?.Length ?? 0;
                totalDurationSeconds += ((characterCount * characterDelay) + lineDelay) * normalizedTimingScale;
            }

            return totalDurationSeconds;
        }

        /// <summary>
        /// Uses the same three-phase rule as DisplayTextLinesAsync, but clamps the divisor to at
        /// least 1. The last three lines get final timing unless they fall inside the initial
        /// range.
        /// </summary>
        static void GetNormalTextLineTiming(
            int lineIndex,
            int lineCount,
            float accelerateProgress,
            float initialCharacterDelay,
            float acceleratedCharacterDelay,
            float finalCharacterDelay,
            float initialLineDelay,
            float acceleratedLineDelay,
            float finalLineDelay,
            out float characterDelay,
            out float lineDelay)
        {
            float accelerationDivisor = Mathf.Max(1f, accelerateProgress);
            if (lineIndex < lineCount / accelerationDivisor)
            {
                characterDelay = initialCharacterDelay;
                lineDelay = initialLineDelay;
                return;
            }

            if (lineIndex < lineCount - 3)
            {
                characterDelay = acceleratedCharacterDelay;
                lineDelay = acceleratedLineDelay;
                return;
            }

            characterDelay = finalCharacterDelay;
            lineDelay = finalLineDelay;
        }

        /// <summary>
        /// Exact match on these two codes only. Any other code, null included, gets the English
        /// text.
        /// </summary>
        static bool IsChineseLanguage(string languageCode)
        {
            return languageCode == "zh-CN" || languageCode == "zh-TW";
        }

        /// <summary>
        /// The integer overload of Random.Range excludes the upper bound, so this yields 0 to
        /// 99998. The float overloads are printed with one decimal place.
        /// </summary>
        static string GetRandomInt() => UnityEngine.Random.Range(0, 99999).ToString();
        static string GetRandomPercentage() => UnityEngine.Random.Range(10f, 100f).ToString("F1");
        static string GetRandomPercentage(float min, float max) => UnityEngine.Random.Range(min, max).ToString("F1");
    }
}
