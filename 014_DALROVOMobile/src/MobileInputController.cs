/*
 * Collects touch input from an on-screen joystick and buttons and exposes it through one static
 * instance as gameplay and UI input. Each button press handler only sets a latched flag, and
 * callers read that flag through the matching Use method, which returns it and clears it so each
 * press is acted on once. Hold states and joystick values are read live from the controls instead.
 * Game state changes and interaction availability events decide which controls are shown, and
 * pause presses are debounced on unscaled time.
 */
using UnityEngine;
using DALROVO.CoreSystem;

namespace DALROVO.Mobile
{
    /// <summary>
    /// 移动端输入控制器 - 统一管理所有移动端输入
    /// 
    /// 支持的输入类型：
    /// 游戏操作：移动、跳跃、攻击、滚动、技能1、技能2、技能3、交互
    /// UI操作：暂停、背包
    /// </summary>
    [DefaultExecutionOrder(-100)]
    public class MobileInputController : MonoBehaviour, IMobileInputController
    {
        // ==================== 单例 ====================

        /// <summary>
        /// 单例实例
        /// </summary>
        public static MobileInputController Instance { get; private set; }

        // ==================== 输入组件引用 ====================

        [Header("输入组件引用 - 游戏操作")]
        [SerializeField] private VirtualJoystick moveJoystick;
        /// <summary>
        /// This zone is shown and hidden together with the joystick and gameplay buttons, but no
        /// input value is read from it here.
        /// </summary>
        [SerializeField] private FloatingJoystickZone moveJoystickZone;
        [SerializeField] private TouchButton jumpButton;
        [SerializeField] private TouchButton attackButton;
        [SerializeField] private TouchButton secondaryAttackButton;
        [SerializeField] private TouchButton dashButton;
        [SerializeField] private TouchButton skillButton;
        [SerializeField] private TouchButton ultimateButton;

        /// <summary>
        /// Interact sits under the UI header, but unlike pause and inventory its visibility depends
        /// on both the gameplay state and interaction availability.
        /// </summary>
        [Header("输入组件引用 - UI操作")]
        [SerializeField] private TouchButton interactButton;
        [SerializeField] private TouchButton pauseButton;
        [SerializeField] private TouchButton inventoryButton;
        /// <summary>
        /// These two values are cached so the interact button can be re-evaluated when only one of
        /// them changes; both must be true for the button to show.
        /// </summary>
        bool isGameplayVisible;
        bool isInteractionAvailable;
        /// <summary>
        /// This is the minimum gap, in unscaled seconds, between two accepted pause presses. Faster
        /// repeats still count toward PauseRawPressCount but do not set PausePressed.
        /// </summary>
        const float PauseDebounceSeconds = 0.12f;
        /// <summary>
        /// This flag is static, so every instance shares it; ResetPauseDiagnosticsForTests clears
        /// it.
        /// </summary>
        public static bool VerbosePauseLog;
        

        /// <summary>
        /// When this is on, Awake fills any reference left empty in the inspector from this
        /// object's children, and references assigned by hand are kept.
        /// </summary>
        [Header("设置")]
        [SerializeField] private bool autoFindComponents = true;

        // ==================== 输入状态 ====================

        #region 游戏操作输入状态

        /// <summary>移动输入</summary>
        public Vector2 MoveInput => moveJoystick != null ? moveJoystick.InputValue : Vector2.zero;

        /// <summary>水平移动</summary>
        public float Horizontal => moveJoystick != null ? moveJoystick.StabilizedDirection.x : 0f;

        /// <summary>垂直移动</summary>
        public float Vertical => moveJoystick != null ? moveJoystick.StabilizedDirection.y : 0f;

        /// <summary>战斗移动摇杆是否正在拖拽，用于让手机玩家的方向输入成为角色朝向的最高优先级。</summary>
        public bool IsJoystickDragging => moveJoystick != null && moveJoystick.IsDragging;

        /// <summary>跳跃按下</summary>
        public bool JumpPressed { get; private set; }

        /// <summary>跳跃按住</summary>
        public bool JumpHeld => jumpButton != null && jumpButton.IsPressed;

        /// <summary>攻击按下</summary>
        public bool AttackPressed { get; private set; }

        /// <summary>攻击按住</summary>
        public bool AttackHeld => attackButton != null && attackButton.IsPressed;

        /// <summary>滚动按下</summary>
        public bool DashPressed { get; private set; }

        /// <summary>滚动按住</summary>
        public bool DashHeld => dashButton != null && dashButton.IsPressed;

        /// <summary>技能1按下</summary>
        public bool SkillPressed { get; private set; }

        /// <summary>技能1按住</summary>
        public bool SkillHeld => skillButton != null && skillButton.IsPressed;

        /// <summary>技能2按下</summary>
        public bool SecondaryAttackPressed { get; private set; }

        /// <summary>技能2按住</summary>
        public bool SecondaryAttackHeld => secondaryAttackButton != null && secondaryAttackButton.IsPressed;

        /// <summary>技能3按下</summary>
        public bool UltimatePressed { get; private set; }

        /// <summary>技能3按住</summary>
        public bool UltimateHeld => ultimateButton != null && ultimateButton.IsPressed;

        /// <summary>交互按下</summary>
        public bool InteractPressed { get; private set; }

        /// <summary>交互按住</summary>
        public bool InteractHeld => interactButton != null && interactButton.IsPressed;

        #endregion

        #region UI操作输入状态

        /// <summary>暂停按下</summary>
        public bool PausePressed { get; private set; }

        /// <summary>
        /// Counts every pause press received, including presses dropped by the debounce. The count
        /// is shared by all instances because it is static.
        /// </summary>
        public static int PauseRawPressCount { get; private set; }
        /// <summary>背包按下</summary>
        public bool InventoryPressed { get; private set; }

        #endregion

        // ==================== 生命周期 ====================

        private void OnEnable()
        {
            // The registration and each subscription here are undone in OnDisable, so a disabled
            // controller stops receiving game state, interaction and button callbacks.
            MobileInputControllerResolver.Register(this);
            GameStateEvent.OnAfterStateChange += HandleAfterGameStateChange;
            DALROVO.CoreSystem.Interaction.OnAvailabilityChanged += HandleInteractionAvailabilityChanged;
            // The value is seeded from the current state because the availability event only
            // reports later changes.
            isInteractionAvailable = DALROVO.CoreSystem.Interaction.IsAvailable;
            // This runs after Awake, so buttons filled in by FindComponents are already assigned
            // when their events are hooked up.
            RegisterButtonEvents();
            // The current state is applied now rather than waiting for the next state change
            // event.
            UpdateVisibility(GameManager.CurrentGameState);
        }

        private void OnDisable()
        {
            MobileInputControllerResolver.Unregister(this);
            GameStateEvent.OnAfterStateChange -= HandleAfterGameStateChange;
            DALROVO.CoreSystem.Interaction.OnAvailabilityChanged -= HandleInteractionAvailabilityChanged;
            UnregisterButtonEvents();
        }

        private void HandleAfterGameStateChange(object sender, GameState state)
        {
            UpdateVisibility(state);
        }

        /// <summary>
        /// The joystick, gameplay buttons, pause and inventory are shown only in
        /// GameState.Gameplay. Any change to another state hides all of them, and interact goes
        /// with them whatever its availability.
        /// </summary>
        private void UpdateVisibility(GameState state)
        {
            isGameplayVisible = state == GameState.Gameplay;
            SetGameplayButtonsActive(isGameplayVisible);
            if (pauseButton != null) pauseButton.gameObject.SetActive(isGameplayVisible);
            if (inventoryButton != null) inventoryButton.gameObject.SetActive(isGameplayVisible);
            // Interact is refreshed last because it reads the isGameplayVisible value set just
            // above.
            UpdateInteractButtonVisibility();
        }

        private void HandleInteractionAvailabilityChanged(bool available)
        {
            isInteractionAvailable = available;
            UpdateInteractButtonVisibility();
        }

        private void UpdateInteractButtonVisibility()
        {
            // For example, if availability turns true while the state is not Gameplay, the button
            // stays hidden until both conditions hold.
            if (interactButton != null) interactButton.gameObject.SetActive(isGameplayVisible && isInteractionAvailable);
        }

        private void SetGameplayButtonsActive(bool active)
        {
            // The null checks let any control be left out of the layout; a missing control is
            // simply skipped.
            if (moveJoystick != null) moveJoystick.gameObject.SetActive(active);
            if (moveJoystickZone != null) moveJoystickZone.gameObject.SetActive(active);
            if (jumpButton != null) jumpButton.gameObject.SetActive(active);
            if (attackButton != null) attackButton.gameObject.SetActive(active);
            if (secondaryAttackButton != null) secondaryAttackButton.gameObject.SetActive(active);
            if (dashButton != null) dashButton.gameObject.SetActive(active);
            if (skillButton != null) skillButton.gameObject.SetActive(active);
            if (ultimateButton != null) ultimateButton.gameObject.SetActive(active);
        }

        private void Awake()
        {
            // A second instance destroys its whole GameObject and leaves the existing Instance in
            // place.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }
            // DefaultExecutionOrder(-100) makes this Awake run ahead of default-order scripts, so
            // Instance is normally set before their own Awake methods read it.
            Instance = this;

            if (autoFindComponents)
                FindComponents();
        }

        private void OnDestroy()
        {
            // Instance is cleared only when it points to this object, so destroying a rejected
            // duplicate does not wipe the live controller.
            if (Instance == this)
                Instance = null;
        }

        private void FindComponents()
        {
            // Without the includeInactive flag, a joystick on an inactive child is not found by
            // this lookup.
            if (moveJoystick == null)
                moveJoystick = GetComponentInChildren<VirtualJoystick>();
            if (moveJoystickZone == null)
                moveJoystickZone = GetComponentInChildren<FloatingJoystickZone>(true);

            // This call includes inactive objects, so buttons that start hidden are found too.
            // The joystick zone lookup above passes true to include inactive ones.
            var buttons = GetComponentsInChildren<TouchButton>(true);
            // The first pass matches buttons by their explicit ButtonID. The ??= operator keeps an
            // inspector reference or the first match found, so later buttons with the same ID are
            // ignored.
            foreach (var btn in buttons)
            {
                switch (btn.ButtonID)
                {
                    case MobileButtonID.Jump: jumpButton ??= btn; break;
                    case MobileButtonID.Attack: attackButton ??= btn; break;
                    case MobileButtonID.SecondaryAttack: secondaryAttackButton ??= btn; break;
                    case MobileButtonID.Dash: dashButton ??= btn; break;
                    case MobileButtonID.Skill: skillButton ??= btn; break;
                    case MobileButtonID.Ultimate: ultimateButton ??= btn; break;
                    case MobileButtonID.Interact: interactButton ??= btn; break;
                    case MobileButtonID.Pause: pauseButton ??= btn; break;
                    case MobileButtonID.Inventory: inventoryButton ??= btn; break;
                }
            }
            // The second pass runs after all ID matches, so a tagged button always takes priority
            // over a name match. Only buttons whose ButtonID is None are matched by their
            // lowercased GameObject name.
            foreach (var btn in buttons)
            {
                if (btn.ButtonID != MobileButtonID.None) continue;
                var name = btn.gameObject.name.ToLower();
                // The order of this chain matters: secondaryattack is tested before attack because
                // any name containing secondaryattack also contains attack. For example,
                // "SecondaryAttackBtn" becomes "secondaryattackbtn" and is assigned to
                // secondaryAttackButton while that field is empty.
                if (name.Contains("jump") && jumpButton == null) jumpButton = btn;
                else if (name.Contains("secondaryattack") && secondaryAttackButton == null) secondaryAttackButton = btn;
                else if (name.Contains("attack") && attackButton == null) attackButton = btn;
                else if (name.Contains("dash") && dashButton == null) dashButton = btn;
                else if (name.Contains("ultimate") && ultimateButton == null) ultimateButton = btn;
                else if (name.Contains("skill") && skillButton == null) skillButton = btn;
                else if (name.Contains("interact") && interactButton == null) interactButton = btn;
                else if (name.Contains("pause") && pauseButton == null) pauseButton = btn;
                else if (name.Contains("inventory") && inventoryButton == null) inventoryButton = btn;
            }
        }

        /// <summary>
        /// Each handler only latches a flag, and the matching Use method clears it.
        /// </summary>
        private void RegisterButtonEvents()
        {
            if (jumpButton != null) jumpButton.OnPressed += OnJumpPressed;
            if (attackButton != null) attackButton.OnPressed += OnAttackPressed;
            if (secondaryAttackButton != null) secondaryAttackButton.OnPressed += OnSecondaryAttackPressed;
            if (dashButton != null) dashButton.OnPressed += OnDashPressed;
            if (skillButton != null) skillButton.OnPressed += OnSkillPressed;
            if (ultimateButton != null) ultimateButton.OnPressed += OnUltimatePressed;
            if (interactButton != null) interactButton.OnPressed += OnInteractPressed;
            if (pauseButton != null) pauseButton.OnPressed += OnPausePressed;
            if (inventoryButton != null) inventoryButton.OnPressed += OnInventoryPressed;
        }

        /// <summary>
        /// This removes the handlers from whichever buttons the fields hold at the moment the
        /// component is disabled.
        /// </summary>
        private void UnregisterButtonEvents()
        {
            if (jumpButton != null) jumpButton.OnPressed -= OnJumpPressed;
            if (attackButton != null) attackButton.OnPressed -= OnAttackPressed;
            if (secondaryAttackButton != null) secondaryAttackButton.OnPressed -= OnSecondaryAttackPressed;
            if (dashButton != null) dashButton.OnPressed -= OnDashPressed;
            if (skillButton != null) skillButton.OnPressed -= OnSkillPressed;
            if (ultimateButton != null) ultimateButton.OnPressed -= OnUltimatePressed;
            if (interactButton != null) interactButton.OnPressed -= OnInteractPressed;
            if (pauseButton != null) pauseButton.OnPressed -= OnPausePressed;
            if (inventoryButton != null) inventoryButton.OnPressed -= OnInventoryPressed;
        }

        // ==================== 事件处理 ====================

        private void OnJumpPressed() => JumpPressed = true;
        /// <summary>
        /// The flag stays latched until it is consumed, so several presses before a Use call
        /// collapse into a single true value.
        /// </summary>
        private void OnAttackPressed() => AttackPressed = true;
        private void OnSecondaryAttackPressed() => SecondaryAttackPressed = true;
        private void OnDashPressed() => DashPressed = true;
        private void OnSkillPressed() => SkillPressed = true;
        private void OnUltimatePressed() => UltimatePressed = true;
        private void OnInteractPressed() => InteractPressed = true;
        /// <summary>
        /// Unscaled time keeps the debounce timing correct even while Time.timeScale is zero.
        /// </summary>
        private void OnPausePressed() => RegisterPauseInput(Time.unscaledTime);
        /// <summary>
        /// This starts at negative infinity so that the first pause press always passes the
        /// debounce check.
        /// </summary>
        float lastPauseInputTime = float.NegativeInfinity;

        /// <summary>
        /// This method is internal so tests can pass explicit timestamps. For example, if a press
        /// is accepted at 10.00, a press at 10.05 is dropped (gap 0.05 &lt; 0.12) without moving
        /// lastPauseInputTime, so a press at 10.13 is accepted (gap 0.13).
        /// </summary>
        internal void RegisterPauseInput(float time)
        {
            PauseRawPressCount++;
            if (time - lastPauseInputTime < PauseDebounceSeconds) return;
            lastPauseInputTime = time;
            PausePressed = true;
        }
        /// <summary>
        /// This resets only the static diagnostics; the instance's debounce time and latched flags
        /// are left untouched.
        /// </summary>
        internal static void ResetPauseDiagnosticsForTests() { PauseRawPressCount = 0; VerbosePauseLog = false; }
        private void OnInventoryPressed() => InventoryPressed = true;

        // ==================== 消耗输入 ====================

        public bool UseJumpInput()
        {
            // Read-and-clear: this returns true once per latched press and then false until the
            // button is pressed again. JumpPressed stays true until this method runs.
            var r = JumpPressed;
            JumpPressed = false;
            
            return r;
        }

        public bool UseAttackInput()
        {
            var r = AttackPressed;
            AttackPressed = false;
            
            return r;
        }

        public bool UseDashInput()
        {
            var r = DashPressed;
            DashPressed = false;
            
            return r;
        }

        public bool UseSkillInput()
        {
            var r = SkillPressed;
            SkillPressed = false;
            
            return r;
        }

        public bool UseSecondaryAttackInput()
        {
            var r = SecondaryAttackPressed;
            SecondaryAttackPressed = false;

            return r;
        }

        public bool UseUltimateInput()
        {
            var r = UltimatePressed;
            UltimatePressed = false;
            
            return r;
        }

        public bool UseInteractInput()
        {
            var r = InteractPressed;
            InteractPressed = false;
            
            return r;
        }

        /// <summary>
        /// PausePressed is set only by presses that passed the debounce, so this returns at most
        /// one true per accepted press.
        /// </summary>
        public bool UsePauseInput()
        {
            var r = PausePressed;
            PausePressed = false;
            
            return r;
        }

        /// <summary>
        /// Like every Use method here, a press that is never consumed stays latched indefinitely,
        /// because nothing in this class clears the flags each frame.
        /// </summary>
        public bool UseInventoryInput()
        {
            var r = InventoryPressed;
            InventoryPressed = false;
            
            return r;
        }
        
    }
}
