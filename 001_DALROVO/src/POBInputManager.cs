using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace DALROVO
{
    /// <summary>
    /// Manages player input for Unity's new Input System.
    /// </summary>
    public class POBInputManager: PersistentSingleton<POBInputManager>
    {
    #region  FIELD

        [SerializeField] private InputActionAsset inputActionsFallback;
        [SerializeField] private InputActionReference moveActionReference;
        [field: SerializeField] public PlayerInput InputSetting { get; private set; }
        
        /// <summary>
        /// Window in seconds after a press during which IsPressed stays true, so a press a few
        /// frames before the consumer checks is still seen.
        /// </summary>
        [SerializeField] private float InputHoldTime = 0.35f;

        /// <summary>
        /// Lazily sized to the enum's value count, so each enum value's integer must be 0..Count-1
        /// for indexing by (int) cast to stay in range.
        /// </summary>
        private static InputData[] _attackInputs;
        private static InputData[] _actionInputs;
        /// <summary>Last presentation mode we broadcast from <see cref="PollPresentationModeChange"/>.</summary>
        private static InputPresentationMode? lastPresentationMode;

        // Raw movement input value
        private Vector2 rawMovementInput;

        /// <summary>
        /// Auto-pilot state is static, so a frame set before or without a manager instance is only
        /// applied once Update runs on some instance.
        /// </summary>
        private static bool autoPilotFrameActive;
        private static PlayerAutoPilotInputFrame autoPilotFrame;
        private static bool autoPilotInteractHeld;
        private static bool autoPilotDropDownIntent;

        /// <summary>
        /// Attack input requests, indexed by <see cref="WeaponType"/>.
        /// </summary>
        public static InputData[] AttackInputs => _attackInputs ?? (_attackInputs = InitializeInputData(typeof(WeaponType)));

        /// <summary>
        /// Action input requests, indexed by <see cref="PlayerInputType"/>.
        /// </summary>
        public static InputData[] ActionInputs => _actionInputs ?? (_actionInputs = InitializeInputData(typeof(PlayerInputType)));

        /// <summary>Normalized horizontal movement input: -1, 0, or 1.</summary>
        public static int NormInputX { get; private set; }

        /// <summary>Normalized vertical movement input: -1, 0, or 1.</summary>
        public static int NormInputY { get; private set; }

        /// <summary>Re-entrancy guard: true while an action map switch is being performed.</summary>
        public static bool IsInputDisable { get; private set; }

        /// <summary>The control scheme of the most recent input (Keyboard, Gamepad, Mouse, etc.).</summary>
        public string currentScheme => InputSetting.currentControlScheme;

        // Mobile touch input flags
        private bool lastJoystickDragging = false;
        private bool lastInteractHeld = false;
        private bool interactConsumedByUI = false;
        private readonly HashSet<InputData> mobileHeld = new HashSet<InputData>();

        // Throttle state for OnInputChange (hardware control-scheme switch)
        private float _lastSwitchTime = 0f;
        /// <summary>
        /// Seconds; scheme-change callbacks closer together than this update the cursor but raise
        /// no OnControlChange.
        /// </summary>
        private const float SwitchCooldown = 0.3f;

        /// <summary>
        /// Most recent real handheld / legacy pointer interaction.
        /// </summary>
        public static float LastHardwareInputTime { get; private set; } = float.NegativeInfinity;

        /// <summary>
        /// Most recent keyboard or mouse device event.
        /// </summary>
        public static float LastKeyboardMouseIntentTime { get; private set; } = float.NegativeInfinity;

        /// <summary>
        /// Most recent gamepad device event.
        /// </summary>
        public static float LastGamepadInputTime { get; private set; } = float.NegativeInfinity;

        /// <summary>
        /// Raw 2-D movement input in the range [-1, 1].
        /// </summary>
        public static Vector2 MobileRawMoveInput { get; private set; }

        /// <summary>
        /// Statics survive a play-mode restart when domain reload is off; this reset stops old
        /// timestamps or a cached mode from leaking into the next session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetInputPresentationState()
        {
            LastHardwareInputTime = float.NegativeInfinity;
            LastKeyboardMouseIntentTime = float.NegativeInfinity;
            LastGamepadInputTime = float.NegativeInfinity;
            // Null, not a real mode, so the first poll after a reset always broadcasts
            // OnControlChange.
            lastPresentationMode = null;
        }


    #endregion

    #region  INPUT EVENT
        public static event Action ContinueConversation;
        public static event Action UIPrePage;
        public static event Action UINextPage;
        public static event Action OnControlChange;
        public static event Action OnBindingChanged;
        public static event Action OnHideHUD;
        public static event Action<bool> OnInteract;
        public static event Action OnReturn;

        /// <summary>
        /// Tried before the input system broadcasts <see cref="UICancelEvent"/>.
        /// When any handler returns true, the cancel input is treated as consumed:
        /// no system-owned panel will auto-close because of this press.
        /// </summary>
        public static event Func<bool> OnTryConsumeUICancel;
        /// <summary>
        /// Raised only on the started phase of the DPS input.
        /// </summary>
        public static event Action OnDps;
        #endregion

    #region  INITIALIZATION

        protected override void Awake()
        {
            base.Awake();
            // Overrides are applied before any map switch so the first active map already carries
            // saved bindings.
            LoadAllBindingOverrides();
            // Unsubscribed in OnDestroy; the event is static-style, so a destroyed duplicate
            // singleton would otherwise keep receiving state changes.
            GameStateEvent.OnAfterStateChange += HandleAfterGameStateChange;
        }

        /// <summary>
        /// Loads all saved input binding overrides from persistent storage.
        /// </summary>
        private void LoadAllBindingOverrides()
        {
            // Guard against missing InputSetting or actions to avoid NullReferenceException during initialization
            if (InputSetting == null || InputSetting.actions == null)
            {
                return; // The system will still work with in-scene InputActionAsset fallback
            }

            foreach (var map in InputSetting.actions.actionMaps)
            {
                foreach (var action in map.actions)
                {
                    SaveUtilities.LoadBindingOverrides(action);
                }
            }
        }

        /// <summary>
        /// Creates an array of InputData entries based on the provided enum type.
        /// </summary>
        private static InputData[] InitializeInputData(Type enumType)
        {
            // Counts enum values, not distinct integers; duplicate or non-contiguous enum values
            // would make the array length wrong for (int) indexing.
            int enumCount = Enum.GetValues(enumType).Length;
            InputData[] inputDataArray = new InputData[enumCount];

            for (int i = 0; i < enumCount; i++)
            {
                inputDataArray[i] = new InputData();
            }

            return inputDataArray;
        }


        void OnDestroy()
        {
            GameStateEvent.OnAfterStateChange -= HandleAfterGameStateChange;
        }

        #endregion

        private void HandleAfterGameStateChange(object sender, GameState state)
        {
            // The action map name must match the GameState enum name exactly; a state with no map
            // of that name only logs a warning.
            TrySwitchCurrentActionMap(state.ToString());
        }

        private bool TrySwitchCurrentActionMap(string actionMapName)
        {
            if (!EnsureInputActionsAvailable(actionMapName))
                return false;

            // Set around the switch because SwitchCurrentActionMap can fire callbacks
            // synchronously; finally guarantees it is cleared even when the switch throws.
            IsInputDisable = true;
            try
            {
                InputSetting.SwitchCurrentActionMap(actionMapName);
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[POBInputManager] Failed to switch action map '{actionMapName}': {ex.Message}");
                return false;
            }
            finally
            {
                IsInputDisable = false;
            }
        }

        private bool EnsureInputActionsAvailable(string actionMapName)
        {
            if (InputSetting == null)
            {
                Debug.LogWarning($"[POBInputManager] Cannot switch to '{actionMapName}': PlayerInput is missing.");
                return false;
            }

            // A PlayerInput that lost its asset gets the fallback, then saved overrides are
            // reloaded because they were applied to the old (null) asset.
            var fallbackActions = ResolveInputActionsFallback();
            if (InputSetting.actions == null && fallbackActions != null)
            {
                InputSetting.actions = fallbackActions;
                LoadAllBindingOverrides();
            }

            if (InputSetting.actions == null)
            {
                Debug.LogWarning($"[POBInputManager] Cannot switch to '{actionMapName}': no actions set on PlayerInput.");
                return false;
            }

            if (InputSetting.actions.FindActionMap(actionMapName, false) == null)
            {
                Debug.LogWarning($"[POBInputManager] Cannot switch to '{actionMapName}': action map does not exist.");
                return false;
            }

            // Switching an inactive PlayerInput is refused rather than attempted, so a disabled
            // player input keeps its current map.
            if (!InputSetting.inputIsActive)
            {
                Debug.LogWarning($"[POBInputManager] Cannot switch to '{actionMapName}': PlayerInput is inactive.");
                return false;
            }

            return true;
        }

        private InputActionAsset ResolveInputActionsFallback()
        {
            if (inputActionsFallback != null)
                return inputActionsFallback;

            if (moveActionReference == null)
                return null;

            if (moveActionReference.asset != null)
                return moveActionReference.asset;

            // Last resort: derive the asset from the move action itself when the reference has no
            // asset set directly.
            return moveActionReference.action?.actionMap?.asset;
        }

        #region  UPDATE
        private void Update()
        {
            // Runs first so presses from the previous frame that exceeded InputHoldTime are
            // cleared before new intent is read.
            CheckInputHoldTime();

            // Update input intent timestamps based on direct input device state
            UpdateInputIntentTimestamps();

            // Poll for presentation mode changes
            PollPresentationModeChange();

            // Touch controls: the stick sets the move input while dragged and zero once on release;
            // each button's press (taken from the controller) goes to the same inputs as a device's,
            // and its hold sets the held flag while held and clears only that hold on release.
            var mobile = MobileInputControllerResolver.Current;
            if (mobile != null)
            {
                if (mobile.IsJoystickDragging || lastJoystickDragging)
                {
                    lastJoystickDragging = mobile.IsJoystickDragging;
                    MobileRawMoveInput = lastJoystickDragging ? mobile.MoveInput : Vector2.zero;
                    NormInputX = lastJoystickDragging ? Mathf.RoundToInt(mobile.Horizontal) : 0;
                    NormInputY = lastJoystickDragging ? Mathf.RoundToInt(mobile.Vertical) : 0;
                }

                SetMobileHeld(ActionInputs, (int)PlayerInputType.Jump, mobile.JumpHeld, mobile.UseJumpInput());
                SetMobileHeld(ActionInputs, (int)PlayerInputType.Dash, mobile.DashHeld, mobile.UseDashInput());
                SetMobileHeld(ActionInputs, (int)PlayerInputType.Skill, mobile.SkillHeld, mobile.UseSkillInput());
                SetMobileHeld(ActionInputs, (int)PlayerInputType.Ultimate, mobile.UltimateHeld, mobile.UseUltimateInput());
                SetMobileHeld(AttackInputs, (int)WeaponType.Primary, mobile.AttackHeld, mobile.UseAttackInput());
                SetMobileHeld(AttackInputs, (int)WeaponType.Secondary, mobile.SecondaryAttackHeld, mobile.UseSecondaryAttackInput());

                // A tap shorter than a frame still reads as held for one frame. A press taken while
                // the UI has the input is the UI's, and so is its release.
                var interactHeld = mobile.UseInteractInput() | mobile.InteractHeld;
                if (interactHeld != lastInteractHeld)
                {
                    lastInteractHeld = interactHeld;
                    if (interactHeld)
                        interactConsumedByUI = GameManager.CurrentGameState != GameState.Gameplay;
                    if (!interactConsumedByUI)
                        OnInteract?.Invoke(interactHeld);
                }
            }

            // Applied last so a scripted frame overwrites NormInputX/Y and button state set by
            // real input this frame; outside Gameplay the frame is dropped.
            ApplyAutoPilotFrame(requireGameplay: true);
        }

        private static void UpdateInputIntentTimestamps()
        {
            var keyboard = Keyboard.current;
            var mouse = Mouse.current;

            if (EvaluateKeyboardMouseIntent(
                keyboard != null && keyboard.anyKey.wasPressedThisFrame,
                mouse != null && mouse.leftButton.wasPressedThisFrame,
                mouse != null && mouse.rightButton.wasPressedThisFrame,
                mouse != null && mouse.middleButton.wasPressedThisFrame,
                mouse != null ? mouse.scroll.ReadValue() : Vector2.zero))
            {
                // Max keeps the timestamp from moving backwards if an event path already stamped a
                // later time this frame.
                LastKeyboardMouseIntentTime =
                    Mathf.Max(LastKeyboardMouseIntentTime, Time.unscaledTime);
            }

            if (HasGamepadButtonIntent(Gamepad.current))
                LastGamepadInputTime = Mathf.Max(LastGamepadInputTime, Time.unscaledTime);
        }

        internal static bool EvaluateKeyboardMouseIntent(
            bool anyKeyPressed,
            bool leftPressed,
            bool rightPressed,
            bool middlePressed,
            Vector2 scroll)
        {
            // Mouse movement is excluded on purpose; only clicks and scroll count as
            // keyboard/mouse intent.
            return anyKeyPressed || leftPressed || rightPressed || middlePressed || scroll != Vector2.zero;
        }

        /// <summary>
        /// Whether the gamepad produced a button press this frame.
        /// Deliberately ignores stick and trigger analog drift.
        /// </summary>
        private static bool HasGamepadButtonIntent(Gamepad gamepad)
        {
            // wasUpdatedThisFrame is a cheap early exit before checking each button.
            if (gamepad == null || !gamepad.wasUpdatedThisFrame)
                return false;

            return gamepad.buttonSouth.wasPressedThisFrame
                   || gamepad.buttonNorth.wasPressedThisFrame
                   || gamepad.buttonEast.wasPressedThisFrame
                   || gamepad.buttonWest.wasPressedThisFrame
                   || gamepad.leftShoulder.wasPressedThisFrame
                   || gamepad.rightShoulder.wasPressedThisFrame
                   || gamepad.startButton.wasPressedThisFrame
                   || gamepad.selectButton.wasPressedThisFrame
                   || gamepad.leftStickButton.wasPressedThisFrame
                   || gamepad.rightStickButton.wasPressedThisFrame
                   || gamepad.leftTrigger.wasPressedThisFrame
                   || gamepad.rightTrigger.wasPressedThisFrame
                   || gamepad.dpad.up.wasPressedThisFrame
                   || gamepad.dpad.down.wasPressedThisFrame
                   || gamepad.dpad.left.wasPressedThisFrame
                   || gamepad.dpad.right.wasPressedThisFrame;
        }

        internal static void PollPresentationModeChange()
        {
            var current = InputPresentationResolver.Current;
            TryBroadcastPresentation(current);
        }

        internal static bool TryBroadcastPresentation(InputPresentationMode mode)
        {
            // Broadcast only on change, so listeners are not refreshed every frame.
            if (lastPresentationMode == mode)
                return false;

            lastPresentationMode = mode;
            OnControlChange?.Invoke();
            return true;
        }

        internal static void ResetPresentationCacheForTests()
        {
            lastPresentationMode = null;
        }

        /// <summary>
        /// Handles changes in input devices and updates control scheme and lock mode.
        /// </summary>
        /// <param name="currentInput">The current PlayerInput component.</param>
        public void OnInputChange(PlayerInput currentInput)
        {
            // Compared to the literal scheme name, which must match POBPath.InputKeyboard and the
            // asset's scheme.
            bool isKeyboard = currentInput.currentControlScheme == "Keyboard";
            // Cursor updates run before the cooldown check, so visibility always follows the
            // newest scheme even when the broadcast is throttled.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = isKeyboard;

            // Example: switches at 1.0s and 1.2s are within 0.3s, so only the first raises
            // OnControlChange.
            if (Time.unscaledTime - _lastSwitchTime < SwitchCooldown)
                return;

            _lastSwitchTime = Time.unscaledTime;
            RecordHardwareInput(currentInput.currentControlScheme);

            OnControlChange?.Invoke();
        }

        /// <summary>
        /// Raises presentation fan-out when a binding changes at runtime (rebind or reset).
        /// </summary>
        public static void NotifyBindingChanged()
        {
            OnBindingChanged?.Invoke();
            OnControlChange?.Invoke();
        }


        /// <summary>
        /// Handles Interact input with hold state tracking.
        /// </summary>
        public void OnInteractInput(InputAction.CallbackContext context)
        {
            RecordHardwareInput(context);
            if (context.started)
            {
                OnInteract?.Invoke(true);
            }
            if (context.canceled)
            {
                OnInteract?.Invoke(false);
            }
        }

        /// <summary>
        /// Handles Pause input.
        /// </summary>
        public void OnPauseInput(InputAction.CallbackContext context)
        {
            RecordHardwareInput(context);
            if (context.started)
            {
                PanelManager.Instance.OpenRegisteredPanel(POBPanelKey.PausePanel);
            }
        }

        /// <summary>
        /// Handles Open Player Inventory input.
        /// </summary>
        public void OnPlayerInventoryInput(InputAction.CallbackContext context)
        {
            RecordHardwareInput(context);
            if (context.started)
            {
                PanelManager.Instance.OpenRegisteredPanel(POBPanelKey.InventoryPanel);
            }
        }



        /// <summary>
        /// Handles Attack input (primary weapon).
        /// </summary>
        public void OnPrimaryAttackInput(InputAction.CallbackContext context)
        {
            SetInput(AttackInputs, context, WeaponType.Primary);
        }

        /// <summary>
        /// Handles Hook input (secondary weapon).
        /// </summary>
        public void OnSecondaryAttackInput(InputAction.CallbackContext context)
        {
            SetInput(AttackInputs, context, WeaponType.Secondary);
        }
        
        /// <summary>
        /// Handles horizontal and vertical movement input.
        /// When left and right are held at once, the control that fired decides the direction.
        /// </summary>
        public void OnMoveInput(InputAction.CallbackContext context)
        {
            RecordHardwareInput(context);
            rawMovementInput = context.ReadValue<Vector2>();
            // Assumes moveActionReference and its action are assigned; this handler does not
            // null-check them.
            var controls = moveActionReference.action.controls;

            InputControl leftControl = null;
            InputControl rightControl = null;

            // Try to detect which control fired the input
            foreach (var ctrl in controls)
            {
                // Matching is by substring, so any path containing "/a" or "/d" counts as left or
                // right; left wins when a path matches both.
                var path = ctrl.path.ToLower();
                if (path.Contains("/left") || path.Contains("/a"))
                    leftControl = ctrl;
                else if (path.Contains("/right") || path.Contains("/d"))
                    rightControl = ctrl;
            }

            // If both directions are pressed, use the one that actually fired this frame
            if (leftControl != null && rightControl != null &&
                leftControl.IsPressed() && rightControl.IsPressed())
            {
                if (context.control == leftControl)
                    NormInputX = -1;
                else if (context.control == rightControl)
                    NormInputX = 1;
                else
                    NormInputX = Mathf.RoundToInt(rawMovementInput.x);
            }
            else
            {
                NormInputX = Mathf.RoundToInt(rawMovementInput.x);
            }

            // Rounding maps diagonal stick values: e.g. 0.7 becomes 1 and 0.4 becomes 0.
            NormInputY = Mathf.RoundToInt(rawMovementInput.y);

            
            
        }

        /// <summary>
        /// Handles Player Jump input.
        /// </summary>
        public void OnJumpInput(InputAction.CallbackContext context)
        {
            SetInput(ActionInputs, context, PlayerInputType.Jump);
        }

        /// <summary>
        /// Handles Player Skill input.
        /// </summary>
        public void OnSkillInput(InputAction.CallbackContext context)
        {
            SetInput(ActionInputs, context, PlayerInputType.Skill);
        }

        /// <summary>
        /// Handles Player Dash input.
        /// </summary>
        public void OnDashInput(InputAction.CallbackContext context)
        {
            SetInput(ActionInputs, context, PlayerInputType.Dash);
        }

        /// <summary>
        /// Handles Player Ultimate input.
        /// </summary>
        public void OnUltimateInput(InputAction.CallbackContext context)
        {
            SetInput(ActionInputs, context, PlayerInputType.Ultimate);
        }
        
        /// <summary>
        /// Handles Dash Direction input (currently unused).
        /// </summary>
        public void OnDashDirectionInput(InputAction.CallbackContext context)
        {
        }

        /// <summary>
        /// Handles Hide HUD input.
        /// </summary>
        public void OnHideHUDInput(InputAction.CallbackContext context)
        {
            RecordHardwareInput(context);
            if (context.started)
            {
                OnHideHUD?.Invoke();
            }
        }

        /// <summary>
        /// Handles DpsInput to fan the DPS toggle out to UI subscribers.
        /// </summary>
        public void OnDpsInput(InputAction.CallbackContext context)
        {
            RecordHardwareInput(context);
            if (context.started)
            {
                OnDps?.Invoke();
            }
        }

        private static void SetInput<TEnum>(IReadOnlyList<InputData> inputData, InputAction.CallbackContext context, TEnum type) where TEnum : Enum
        {
            RecordHardwareInput(context);

            // The enum value is the array index; out-of-range values throw.
            int index = Convert.ToInt32(type);

            // performed marks a fresh press: IsPressed lasts until consumed or InputHoldTime
            // passes, while IsHeld tracks the physical hold.
            if (context.performed)
            {
                inputData[index].IsPressed = true;
                inputData[index].IsHeld = true;
                inputData[index].StartTime = Time.unscaledTime;
            }

            // Cancel clears only IsHeld; an unconsumed press keeps IsPressed until its hold window
            // expires.
            if (context.canceled)
            {
                inputData[index].IsHeld = false;
            }
        }

        internal static void RecordHardwareInput(InputAction.CallbackContext context)
        {
            // Release and waiting phases do not count as device activity.
            if (!context.started && !context.performed)
                return;

            var control = context.control;
            var device = control?.device;
            // Touch and other devices return here so they never move the keyboard/mouse or gamepad
            // timestamps.
            if (!(device is Keyboard)
                && !(device is Mouse)
                && !(device is Gamepad))
            {
                return;
            }

            RecordHardwareInputTime();
            RecordPresentationIntent(control);
        }

        /// <summary>
        /// Records presentation intent from the device that actually fired.
        /// Switching actionMap categories does not affect this; the device identity decides.
        /// </summary>
        private static void RecordPresentationIntent(InputControl control)
        {
            var now = Time.unscaledTime;
            // Latest of both kinds is the baseline, so the device that fired always ends up
            // strictly newest even within one frame.
            var latest = Mathf.Max(LastKeyboardMouseIntentTime, LastGamepadInputTime);
            if (control.device is Gamepad)
            {
                LastGamepadInputTime = InputPresentationResolver.EnsureLaterThan(now, latest);
                return;
            }

            // Mouse movement alone is not deliberate, so moving the mouse does not switch prompts
            // away from the gamepad.
            if (control.device is Keyboard
                || (control.device is Mouse mouse && IsDeliberateMouseControl(control, mouse)))
            {
                LastKeyboardMouseIntentTime = InputPresentationResolver.EnsureLaterThan(now, latest);
            }
        }

        private static bool IsDeliberateMouseControl(InputControl control, Mouse mouse)
        {
            return control == mouse.leftButton
                   || control == mouse.rightButton
                   || control == mouse.middleButton
                   || control == mouse.scroll;
        }

        /// <summary>
        /// Only known scheme names count; null or empty schemes and unknown names are ignored.
        /// </summary>
        private static void RecordHardwareInput(string controlScheme)
        {
            if (string.IsNullOrEmpty(controlScheme))
                return;

            if (controlScheme == POBPath.InputKeyboard
                || controlScheme == POBPath.InputMouse
                || controlScheme == POBPath.InputGamepad
                || controlScheme == POBPath.PS4Gamepad)
            {
                RecordHardwareInputTime();
            }
        }

        private static void RecordHardwareInputTime()
        {
            // Kept strictly later than both the previous hardware time and the last touch time, so
            // hardware beats touch when both happen in one frame.
            LastHardwareInputTime = InputPresentationResolver.EnsureLaterThan(
                Time.unscaledTime,
                Mathf.Max(LastHardwareInputTime, MobileInputControllerResolver.LastTouchInputTime));
        }

        /// <summary>
        /// Checks if input hold time has expired for attack and action inputs.
        /// </summary>
        private void CheckInputHoldTime()
        {
            foreach (var input in AttackInputs)
            {
                // Example: press at 10.0s with InputHoldTime 0.35 clears IsPressed from 10.35s if
                // nothing consumed it.
                if (Time.unscaledTime >= input.StartTime + InputHoldTime && input.IsPressed)
                {
                    input.IsPressed = false;
                }
            }

            foreach (var input in ActionInputs)
            {
                if (Time.unscaledTime >= input.StartTime + InputHoldTime && input.IsPressed)
                {
                    input.IsPressed = false;
                }
            }
        }
        #endregion
        
        #region  GetInput
        public static void UseAttackInput(WeaponType input)
        {
            // Consumers call this to take a press once; IsHeld is left untouched.
            AttackInputs[(int)input].IsPressed = false;
        }

        public static void UseActionInput(PlayerInputType inputType)
        {
            ActionInputs[(int)inputType].IsPressed = false;
        }

        /// <summary>
        /// True while a demo or external driver has an active semantic input frame.
        /// </summary>
        public static bool HasAutoPilotFrame => autoPilotFrameActive;

        /// <summary>
        /// True when the current auto-pilot frame wants an interact hold.
        /// </summary>
        public static bool HasAutoPilotInteractIntent => autoPilotFrameActive && autoPilotFrame.Interact;

        /// <summary>
        /// True when the current auto-pilot frame wants a platform drop-through.
        /// </summary>
        public static bool HasAutoPilotDropDownIntent => autoPilotFrameActive && autoPilotDropDownIntent;

        /// <summary>
        /// True when the current auto-pilot frame wants attack to cover aimed and neutral targets.
        /// </summary>
        public static bool HasAutoPilotAttackFacingOverride =>
            autoPilotFrameActive && autoPilotFrame.HasAttackFacingOverride;

        /// <summary>
        /// Clamped attack facing direction provided by the active auto-pilot frame.
        /// </summary>
        public static int AutoPilotAttackFacingDirection =>
            HasAutoPilotAttackFacingOverride
                ? Mathf.Clamp(autoPilotFrame.AttackFacingDirection, -1, 1)
                : 0;

        /// <summary>
        /// Applies a semantic input frame to the existing POBInputManager contracts.
        /// </summary>
        public static void SetAutoPilotFrame(PlayerAutoPilotInputFrame frame)
        {
            autoPilotFrame = frame;
            autoPilotFrameActive = true;
        }

        /// <summary>
        /// Clears the current semantic input frame and releases driver-held actions.
        /// </summary>
        public static void ClearAutoPilotFrame()
        {
            // A second clear is a no-op, so it does not release inputs that real devices may now
            // hold.
            if (!autoPilotFrameActive)
                return;

            autoPilotFrame = PlayerAutoPilotInputFrame.Empty;
            autoPilotFrameActive = false;
            NormInputX = 0;
            NormInputY = 0;
            autoPilotDropDownIntent = false;
            ClearAutoPilotHeldInputs();
        }

        internal static void ApplyAutoPilotFrameForTests(bool requireGameplay = false)
        {
            ApplyAutoPilotFrame(requireGameplay);
        }

        internal static void ResetAutoPilotTestInputState()
        {
            NormInputX = 0;
            NormInputY = 0;
            autoPilotDropDownIntent = false;

            foreach (var attack in AttackInputs)
            {
                attack.IsPressed = false;
                attack.IsHeld = false;
                attack.StartTime = 0f;
            }

            foreach (var action in ActionInputs)
            {
                action.IsPressed = false;
                action.IsHeld = false;
                action.StartTime = 0f;
            }
        }

        private static void ApplyAutoPilotFrame(bool requireGameplay)
        {
            if (!autoPilotFrameActive)
                return;

            // Leaving Gameplay drops the whole frame and releases its held inputs rather than
            // pausing it.
            if (requireGameplay && GameManager.CurrentGameState != GameState.Gameplay)
            {
                ClearAutoPilotFrame();
                return;
            }

            if (autoPilotFrame.HasMove)
            {
                // Clamped before rounding, so out-of-range values still give -1, 0 or 1.
                NormInputX = Mathf.RoundToInt(Mathf.Clamp(autoPilotFrame.Move.x, -1f, 1f));
                NormInputY = Mathf.RoundToInt(Mathf.Clamp(autoPilotFrame.Move.y, -1f, 1f));
            }
            else
            {
                NormInputX = 0;
                NormInputY = 0;
            }

            // Jump is handled apart because a press with no hold must set IsPressed every frame,
            // while other actions press only on the rising edge.
            SetAutoPilotJump(autoPilotFrame.Jump, autoPilotFrame.JumpHold);
            SetAutoPilotHeld(ActionInputs, (int)PlayerInputType.Dash, autoPilotFrame.Dash);
            SetAutoPilotHeld(ActionInputs, (int)PlayerInputType.Skill, autoPilotFrame.Skill);
            SetAutoPilotHeld(ActionInputs, (int)PlayerInputType.Ultimate, autoPilotFrame.Ultimate);
            SetAutoPilotHeld(AttackInputs, (int)WeaponType.Primary, autoPilotFrame.PrimaryAttack);
            SetAutoPilotHeld(AttackInputs, (int)WeaponType.Secondary, autoPilotFrame.SecondaryAttack);
            autoPilotDropDownIntent = autoPilotFrame.ForceDropDown;
            SetAutoPilotInteract(autoPilotFrame.Interact);
        }

        private static void ClearAutoPilotHeldInputs()
        {
            SetAutoPilotJump(press: false, hold: false);
            SetAutoPilotHeld(ActionInputs, (int)PlayerInputType.Dash, false);
            SetAutoPilotHeld(ActionInputs, (int)PlayerInputType.Skill, false);
            SetAutoPilotHeld(ActionInputs, (int)PlayerInputType.Ultimate, false);
            SetAutoPilotHeld(AttackInputs, (int)WeaponType.Primary, false);
            SetAutoPilotHeld(AttackInputs, (int)WeaponType.Secondary, false);
            // Held flags alone are not enough; pending presses are also consumed so a released
            // scripted action cannot fire afterwards.
            UseActionInput(PlayerInputType.Dash);
            UseActionInput(PlayerInputType.Skill);
            UseActionInput(PlayerInputType.Ultimate);
            UseAttackInput(WeaponType.Primary);
            UseAttackInput(WeaponType.Secondary);
            autoPilotDropDownIntent = false;
            SetAutoPilotInteract(false);
        }

        private static void SetAutoPilotHeld(IReadOnlyList<InputData> inputData, int index, bool held)
        {
            var input = inputData[index];
            var wasHeld = input.IsHeld;
            input.IsHeld = held;
            // A new press is recorded only on the false-to-true edge; holding across frames keeps
            // the original StartTime.
            if (!held || wasHeld)
                return;

            input.IsPressed = true;
            input.StartTime = Time.unscaledTime;
        }

        private static void SetAutoPilotJump(bool press, bool hold)
        {
            var input = ActionInputs[(int)PlayerInputType.Jump];
            // A press implies held for that frame even when hold is false.
            input.IsHeld = hold || press;

            if (!press)
            {
                input.IsPressed = false;
                return;
            }

            input.IsPressed = true;
            input.StartTime = Time.unscaledTime;
        }

        private static void SetAutoPilotInteract(bool held)
        {
            // Only changes are raised, so OnInteract listeners see one true and one false per
            // scripted hold.
            if (autoPilotInteractHeld == held)
                return;

            autoPilotInteractHeld = held;
            OnInteract?.Invoke(held);
        }

        private void SetMobileHeld(IReadOnlyList<InputData> inputData, int index, bool isHeld, bool pressed)
        {
            // A device's hold of the same input stands: the button clears only the hold it set.
            if (isHeld)
                mobileHeld.Add(inputData[index]);
            if (isHeld || mobileHeld.Remove(inputData[index]))
                inputData[index].IsHeld = isHeld;
            if (!pressed)
                return;

            inputData[index].IsPressed = true;
            inputData[index].StartTime = Time.unscaledTime;
        }
        #endregion

        #region  UI Input
        public void DialogueContinue(InputAction.CallbackContext context)
        {
            RecordHardwareInput(context);
            if (context.started)
            {
                ContinueConversation?.Invoke();
            }
        }

        /// <summary>
        /// Routes the default UI cancel input.
        /// Auto-opened panels can return to their opener, while explicit panels still close from cancel.
        /// </summary>
        public void UICancel(InputAction.CallbackContext context)
        {
            RecordHardwareInput(context);
            if (!context.started)
                return;

            RequestUICancel();
        }

        /// <summary>
        /// Routes one default UI cancel request without requiring an input context.
        /// </summary>
        public static void RequestUICancel()
        {
            if (TryConsumeUICancel())
                return;

            // Null-conditional on Instance means cancel does nothing when no PanelManager exists.
            PanelManager.Instance?.PlayerClosePanel();
        }

        /// <summary>
        /// Handles UI Prev Page input.
        /// </summary>
        public void UISelectPre(InputAction.CallbackContext context)
        {
            RecordHardwareInput(context);
            if (context.started)
            {
                UIPrePage?.Invoke();
            }
        }

        /// <summary>
        /// Handles UI Next Page input.
        /// </summary>
        public void UISelectNext(InputAction.CallbackContext context)
        {
            RecordHardwareInput(context);
            if (context.started)
            {
                UINextPage?.Invoke();
            }
        }

        /// <summary>
        /// Handles UI Return input.
        /// </summary>
        public void UIReturn(InputAction.CallbackContext context)
        {
            RecordHardwareInput(context);
            // Return — always triggers back navigation, regardless of consumable state
            if (context.started)
            {
                // Assumes the audio config is loaded; the click plays before listeners react to
                // Return.
                BaseEvent<UIAudioEvent, AudioInfo>.Trigger(ConfigInitSingleton<AudioData>.Current.ButtonClickAudio);
                OnReturn?.Invoke();
            }
        }

        /// <summary>
        /// Handles UI Close Inventory input.
        /// </summary>
        public void OnCloseInventoryInput(InputAction.CallbackContext context)
        {
            RecordHardwareInput(context);
            if (context.started)
            {
                PanelManager.Instance.CheckInventory();
            }
        }

        /// <summary>
        /// Handles Mouse Scroll Wheel input.
        /// </summary>
        public void OnScrollWheel(InputAction.CallbackContext context)
        {
            RecordHardwareInput(context);
            // Mouse scroll wheel input for inventory interaction

            string controlScheme = currentScheme;
            // Keyboard or Mouse schemes return here, so only other schemes drive the scroll bar.
            if (controlScheme == "Keyboard" || controlScheme == "Mouse") return;

            // Scaled by 0.1, e.g. a raw y of 120 becomes 12.
            float verticalScrollValue = context.ReadValue<Vector2>().y * 0.1f;
            ExtensionMethods.CheckScrollBar(verticalScrollValue);
        }
        private void NullTest()
        {
            EventSystem.current.SetSelectedGameObject(null);
        }
        // ─── UI Navigation Recovery ────────────────────────────────────
        /// <summary>
        /// D-pad / stick navigation entry. Vanilla Mode B (手柄主导) lets the default
        /// InputSystemUIInputModule handle Move and will hit MULTIPLE failure modes
        /// when selection is "lost" (produces symptom B):
        ///   1. EventSystem.currentSelectedGameObject is null.
        ///   2. currentSelectedGameObject points at a disabled GO that is no longer active.
        ///   3. Selectable exists but its parent CanvasGroup is interactable = false.
        ///   4. Selectable is on a dead UI branch (the state-mismatch state).
        ///   In any of those the module refuses to move, feels frozen.
        ///
        /// This handler is called AFTER the InputSystemUIInputModule has already
        /// processed the Move (both listeners receive the action). We do NOT try to
        /// perform the dpad move ourselves — that would double-move vanilla Selectables.
        /// We only repair the selection state when vanilla nav has nothing valid to act on.
        /// </summary>
        public void OnNavigate(InputAction.CallbackContext context)
        {
            RecordHardwareInput(context);
            // Only performed triggers repair; started and canceled phases have nothing to
            // navigate.
            if (!context.performed) return;

            var es = EventSystem.current;
            if (!es) return;

            var panel = PanelManager.CurrentPanel;
            var panelRoot = panel ? panel.transform : null;

            // Repairs only when the current selection is dead, to avoid fighting the UI module's
            // own move.
            bool currentSelectionValid = IsSelectableValidInPanel(es.currentSelectedGameObject, panelRoot);
            if (currentSelectionValid) return;

            // Current selection is dead — pick a valid fallback within the current panel.
            var fallback = PickFallback(panelRoot);
            if (fallback) es.SetSelectedGameObject(fallback);
        }

        /// <summary>
        /// True when the candidate GO is non-null, active in hierarchy, belongs to the
        /// given panel root (or no panel root filtering requested), is a Selectable,
        /// and that Selectable is currently interactable.
        /// `IsInteractable()` walks the entire parent chain, which catches CanvasGroup
        /// lock-ups that are the root of symptom B (dimmed-but-unfrozen branches).
        /// </summary>
        private static bool IsSelectableValidInPanel(GameObject go, Transform panelRoot)
        {
            if (!go || !go.activeInHierarchy) return false;
            // With no current panel, any active interactable Selectable is accepted.
            if (panelRoot && !go.transform.IsChildOf(panelRoot)) return false;
            var sel = go.GetComponent<Selectable>();
            return sel && sel.IsInteractable();
        }

        /// <summary>
        /// Fallback candidate order:
        ///   a) POBButtonSelector.LastSelectedGameObject — only if still alive and valid.
        ///   b) PanelManager LastSelected for the current panel — preserves in-panel memory.
        ///   c) First Selectable in the current panel subtree, else any active Selectable.
        /// </summary>
        private static GameObject PickFallback(Transform panelRoot)
        {
            var last = POBButtonSelector.LastSelectedGameObject;
            if (IsSelectableValidInPanel(last, panelRoot)) return last;

            var panelMem = PanelManager.CurrentPanel?.LastSelected;
            if (IsSelectableValidInPanel(panelMem, panelRoot)) return panelMem;

            // With no panel root this takes the first interactable Selectable anywhere; order
            // follows Unity's internal list.
            var any = Selectable.allSelectablesArray.FirstOrDefault(s =>
                s &&
                s.IsInteractable() &&
                s.gameObject.activeInHierarchy &&
                (!panelRoot || s.transform.IsChildOf(panelRoot)));
            return any ? any.gameObject : null;
        }

        private static bool TryConsumeUICancel()
        {
            if (OnTryConsumeUICancel == null)
                return false;

            // Handlers run one by one so the first true stops the rest, and an exception in one is
            // logged without blocking later handlers or the panel close.
            foreach (Func<bool> handler in OnTryConsumeUICancel.GetInvocationList())
            {
                try
                {
                    if (handler())
                        return true;
                }
                catch (Exception ex)
                {
                    Debug.LogException(ex);
                }
            }

            return false;
        }
        #endregion
    }
}
