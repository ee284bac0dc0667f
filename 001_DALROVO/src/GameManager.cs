/*
 * Holds the global game state, sets the time scale that goes with each state, and watches the
 * keyboard for cheat codes. Start subscribes ChangeGameState to GameStateEvent before raising the
 * first request for the UI state, so that first request reaches it. Each key press goes to
 * CheckCheat, which adds the key to two buffers and compares each buffer against a key sequence
 * from POBAssetsData. Completing the console sequence turns on CheatMode and enables the four
 * serialized cheat actions, which are subscribed from the start but do nothing while disabled.
 * OnDestroy removes every subscription and disposes only the any-key action that this class
 * creates.
 */
using System.Linq;
using Cysharp.Threading.Tasks;
using MoreMountains.Feedbacks;
using MoreMountains.Tools;
using Sirenix.Serialization;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.SceneManagement;

namespace DALROVO
{
    [Manageable]
    public class GameManager : PersistentSingleton<GameManager>
    {
        /// <summary>
        /// These cheat actions get their handlers in InitInputActions, but only EnableCheatActions
        /// turns them on, so before cheat mode their keys have no effect.
        /// </summary>
        [SerializeField] private InputAction toggleCheatPanelAction;
        [SerializeField] private InputAction slowTimeAction;
        [SerializeField] private InputAction normalTimeAction;
        [SerializeField] private InputAction clearRoom;
        /// <summary>
        /// Starts at None, so the UI request raised from Start is different from the current state
        /// and goes through.
        /// </summary>
        public static GameState CurrentGameState { get; private set; } = GameState.None;

        /// <summary>
        /// Only EnableCheatMode sets this, and nothing here sets it back to false.
        /// </summary>
        public static bool CheatMode { get; private set; }

        private void Start()
        {
            GameStateEvent.OnSetChangeGameState += ChangeGameState;
            GameStateEvent.RaiseChangeGameStateEvent(this, GameState.UI);
            InitInputActions();
        }


        private void OnDestroy()
        {
            GameStateEvent.OnSetChangeGameState -= ChangeGameState;

            // The any-key action is built in code, so it is also disabled and disposed here; the
            // serialized actions are only unsubscribed and, below, disabled.
            if (anyKeyAction != null) {
                anyKeyAction.performed -= OnAnyKeyPerformed;
                anyKeyAction.Disable();
                anyKeyAction.Dispose();
                anyKeyAction = null;
            }

            if (normalTimeAction != null) {
                normalTimeAction.performed -= OnNormalTimePerformed;
            }

            if (toggleCheatPanelAction != null) {
                toggleCheatPanelAction.performed -= OnToggleCheatPanelPerformed;
            }

            if (slowTimeAction != null) {
                slowTimeAction.performed -= OnSlowTimePerformed;
            }

            if (clearRoom != null) {
                clearRoom.performed -= OnClearRoomPerformed;
            }

            DisableCheatActions();
        }

        private InputAction anyKeyAction;

        /// <summary>
        /// This may be null, so CheckCheat and EnableCheatMode test it before use.
        /// </summary>
        private static POBAssetsData assets => ConfigInitSingleton<POBAssetsData>.Current;

        private void InitInputActions()
        {
            // 初始化新输入系统
            anyKeyAction = new InputAction("AnyKey", binding: "<Keyboard>/anyKey");
            // The binding fires for any keyboard key without saying which one, so CheckCheat scans
            // the keyboard to find the key.
            anyKeyAction.performed += OnAnyKeyPerformed;
            anyKeyAction.Enable();

            // Subscribing here does not enable these actions; they stay inactive until cheat mode
            // is on.
            normalTimeAction.performed += OnNormalTimePerformed;
            toggleCheatPanelAction.performed += OnToggleCheatPanelPerformed;
            slowTimeAction.performed += OnSlowTimePerformed;
            clearRoom.performed += OnClearRoomPerformed;
        }

        private void OnAnyKeyPerformed(InputAction.CallbackContext a)
        {
            CheckCheat();
        }

        private static void OnNormalTimePerformed(InputAction.CallbackContext a)
        {
            ConsoleCode.CheatNormalTime();
        }

        private static void OnToggleCheatPanelPerformed(InputAction.CallbackContext a)
        {
            ConsoleCode.ToggleCheatPanel();
        }
        private static void OnSlowTimePerformed(InputAction.CallbackContext a)
        {
            ConsoleCode.CheatSlowTime();
        }

        private static void OnClearRoomPerformed(InputAction.CallbackContext a)
        {
            ConsoleCode.ClearRoom();
        }

        private static void EnableInputAction(InputAction action)
        {
            if (action != null) {
                action.Enable();
            }
        }

        private static void DisableInputAction(InputAction action)
        {
            if (action != null) {
                action.Disable();
            }
        }

        private void EnableCheatActions()
        {
            EnableInputAction(toggleCheatPanelAction);
            EnableInputAction(slowTimeAction);
            EnableInputAction(normalTimeAction);
            EnableInputAction(clearRoom);
        }

        private void DisableCheatActions()
        {
            DisableInputAction(toggleCheatPanelAction);
            DisableInputAction(slowTimeAction);
            DisableInputAction(normalTimeAction);
            DisableInputAction(clearRoom);
        }

        private void EnableCheatMode()
        {
            CheatMode = true;

            if (assets != null) {
                BaseEvent<UIAudioEvent, AudioInfo>.Trigger(assets.CheatAudioInfo);
            }

            EnableCheatActions();
        }

        /// <summary>
        /// A request for the current state returns before any before or after event is raised.
        /// Listeners get the old state in the before event and the new state in the after event.
        /// </summary>
        private void ChangeGameState(object sender, GameState state)
        {
            if (state == CurrentGameState) {
                return;
            }

            // This must run before CurrentGameState is overwritten, because the check reads the
            // state being left.
            bool isGameplayPanelUiTransition = IsGameplayPanelUiTransition(sender, state);
            GameStateEvent.RaiseBeforeStateChangeEvent(sender, CurrentGameState);

            CurrentGameState = state;

            switch (state) {
                case GameState.UI:
                    // When a panel opens during gameplay, time is only paused and active time
                    // stops are kept for when play resumes. Any other move into UI ends them and
                    // resets the time system.
                    if (!isGameplayPanelUiTransition) {
                        if (POBTimeManager.TryGetExisting(out POBTimeManager timeManager) && timeManager.HasActiveTimeStop) {
                            timeManager.ForceEndAllTimeStop();
                        }

                        if (POBTimeSystem.Instance != null) {
                            POBTimeSystem.Instance.ResetAll();
                        }
                    }

                    StopTime();
                    break;

                case GameState.Gameplay:
                    // Entering gameplay closes every panel and then restores normal speed.
                    PanelManager.Instance.CloseAllPanel();
                    NormalTime();
                    break;

                case GameState.Wait:
                    NormalTime();
                    break;
                case GameState.None:
                    NormalTime();
                    break;
            }
            GameStateEvent.RaiseAfterStateChangeEvent(sender, CurrentGameState);
        }

        /// <summary>
        /// For example, a request for UI sent by PanelManager while in Gameplay gives true. The
        /// same request from another sender, or sent while in Wait, gives false.
        /// </summary>
        private static bool IsGameplayPanelUiTransition(object sender, GameState nextState)
        {
            return sender is PanelManager &&
                   CurrentGameState == GameState.Gameplay &&
                   nextState == GameState.UI;
        }

        /// <summary>
        /// The MMTimeManager singleton is used when one exists; otherwise Time.timeScale is set
        /// directly.
        /// </summary>
        private static void NormalTime()
        {
            if (MMSingleton<MMTimeManager>.Instance) {
                MMSingleton<MMTimeManager>.Instance.SetTimeScaleTo(1);
            } else {
                Time.timeScale = 1;
            }
        }

        private static void StopTime()
        {
            if (MMSingleton<MMTimeManager>.Instance) {
                MMSingleton<MMTimeManager>.Instance.SetTimeScaleTo(0);
            } else {
                Time.timeScale = 0;
            }
        }

        /// <summary>
        /// Codes are read only in the start scene or the base ship, and only in the UI state. The
        /// loop records the first key pressed this frame and then stops, so a frame adds at most
        /// one key.
        /// </summary>
        private void CheckCheat()
        {
            if (assets == null) return;

            LevelType levelType = POBSceneManager.CurrentLevel;
            if ((levelType != LevelType.StartScene && levelType != LevelType.BaseShip) || CurrentGameState != GameState.UI)
                return;
            Keyboard keyboard = Keyboard.current;
            if (keyboard == null) return;
            foreach (KeyControl key in keyboard.allKeys) {
                if (key is { wasPressedThisFrame: true }) {
                    // The control name is parsed into the Key enum, ignoring case. Enum.Parse
                    // throws if the name does not match a Key member.
                    Key pressedKey = (Key)System.Enum.Parse(typeof(Key), key.name, true);
                    consoleSequence.Add(pressedKey);
                    resourceSequence.Add(pressedKey);
                    // The console code is checked only until cheat mode is on. The resource code
                    // below is checked every time and can be entered repeatedly.
                    if (!CheatMode) CheckCheatSequence(assets.CheatSequence, () => EnableCheatMode(), consoleSequence);
                    CheckCheatSequence(assets.ResourceCode, () => { ConsoleCode.AddResource(); }, resourceSequence);
                    break;
                }

            }
        }

        /// <summary>
        /// A wrong key clears the whole buffer, wrong key included. With sequence [A,B,C], typing
        /// A,B,C succeeds on C. Typing A,A,B,C fails: [A,A] is not a prefix and is cleared, then
        /// [B] is not a prefix either, so the code must be typed again from A.
        /// </summary>
        private void CheckCheatSequence(System.Collections.Generic.List<Key> sequence, System.Action onSuccess, System.Collections.Generic.List<Key> currentSequence)
        {
            if (currentSequence.Count > sequence.Count ||
                !sequence.Take(currentSequence.Count).SequenceEqual(currentSequence)) {
                currentSequence.Clear();
                return;
            }

            if (sequence.SequenceEqual(currentSequence)) {
                onSuccess?.Invoke();
                currentSequence.Clear();
            }
        }

        /// <summary>
        /// Each code has its own buffer, so progress on one code is not reset by a mismatch on the
        /// other.
        /// </summary>
        private readonly System.Collections.Generic.List<Key> consoleSequence = new();
        private readonly System.Collections.Generic.List<Key> resourceSequence = new();
    }
}
