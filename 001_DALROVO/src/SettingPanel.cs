/*
 * Builds the settings screen at runtime and keeps every option in step with saved data. On init it
 * instantiates drop-down panels and sliders from prefabs under display, game and volume roots,
 * fills each with selections whose initial choice comes from saved values, and wires each
 * selection to a setter that updates a public static or RuntimeUserSettings and persists the
 * result. Gameplay toggles and intensities live in statics loaded from global saves before the
 * first scene, so other systems can read them without this panel. Slider values are saved through
 * a debounced queue that is flushed later, on exit or on destroy. Input rebinding, duplicate
 * swapping, combo-icon display and touch-layout controls share one area whose contents follow the
 * active input mode.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Cysharp.Threading.Tasks;
using MoreMountains.Tools;
using PixelCrushers;
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.LowLevel;
using UnityEngine.InputSystem.Utilities;
using UnityEngine.UI;
using DALROVO.POBUtilities;
using DALROVO.Utilities;
namespace DALROVO
{
    /// <summary>
    /// Page-based settings panel. OnInitAsync must complete before OnEnter, because OnEnter indexes
    /// orderedSubPanels and the refresh methods it calls expect the generated panels and roots to
    /// exist.
    /// </summary>
    public class SettingPanel : BasePanel
    {
        /// <summary>
        /// Its layout is rebuilt in UpdateText after the sub-page titles change, because the
        /// localized titles can change width.
        /// </summary>
        [SerializeField] private RectTransform naviParent;
        [SerializeField] private Button prePage, nextPage;
        /// <summary>
        /// Each entry becomes a PanelInfo in orderedSubPanels in the same order. UpdateText pairs
        /// each entry's LocalizationKey with the same index, so the two lists must stay aligned.
        /// </summary>
        [SerializeField] private List<SubPanelEntry> subPanels = new List<SubPanelEntry>();
        /// <summary>
        /// One copy is created per drop-down setting. The DropPanel is found in its children, and
        /// the copy's root is what the availability refreshes show or hide.
        /// </summary>
        [SerializeField] private GameObject subPanelPrefab;
        /// <summary>
        /// Shared prefab for camera shake, VFX, hit stop, damage feedback, every audio track and
        /// the four mobile sliders.
        /// </summary>
        [SerializeField] private POBSlider sliderPrefab;
        /// <summary>
        /// Used for the rebind buttons, which need a RebindButton in their children, and for the
        /// mobile preset and toggle buttons.
        /// </summary>
        [SerializeField] private GameObject buttonPrefab;
        /// <summary>
        /// Parent of the rebind buttons and of the generated mobile settings root.
        /// InitMobileTouchSettings builds nothing when this is unset.
        /// </summary>
        [SerializeField] private Transform buttonsParent;
        [SerializeField] private Button resetBindingsButton;
        [SerializeField] private Transform displayPanelContent;
        [SerializeField] private Transform volumePanelContent;
        [SerializeField] private Transform gamePanelContent;

        /// <summary>
        /// Label maps keyed by option value, filled by the Init methods, so UpdateText can
        /// re-localize every label after a language change.
        /// </summary>
        private readonly Dictionary<FullScreenMode, TMP_Text> fullScreenButtons = new Dictionary<FullScreenMode, TMP_Text>();
        private readonly Dictionary<QualityLevel, TMP_Text> qualityButtons = new Dictionary<QualityLevel, TMP_Text>();
        private readonly Dictionary<ToggleState, TMP_Text> vSyncButtons = new Dictionary<ToggleState, TMP_Text>();
        private readonly Dictionary<ToggleState, TMP_Text> showFPSButtons = new Dictionary<ToggleState, TMP_Text>();
        /// <summary>
        /// Keyed by style id with ordinal comparison. Labels come from POBCursorPresentation
        /// display names, not from the localization table.
        /// </summary>
        private readonly Dictionary<string, TMP_Text> cursorStyleButtons = new Dictionary<string, TMP_Text>(StringComparer.Ordinal);
        private readonly Dictionary<ToggleState, TMP_Text> cursorParticleButtons = new Dictionary<ToggleState, TMP_Text>();
        private readonly Dictionary<ToggleState, TMP_Text> dmgTextButtons = new Dictionary<ToggleState, TMP_Text>();
        private readonly Dictionary<TapDashDirection, TMP_Text> tapDashDirectionButtons = new Dictionary<TapDashDirection, TMP_Text>();
        private readonly Dictionary<CombatImpactLevel, TMP_Text> impactButtons =
            new Dictionary<CombatImpactLevel, TMP_Text>();
        /// <summary>
        /// One slider per MMSoundManagerTracks value, created in InitComponents. The track's enum
        /// name doubles as its save key.
        /// </summary>
        private readonly Dictionary<MMSoundManager.MMSoundManagerTracks, POBSlider> sliders =
            new Dictionary<MMSoundManager.MMSoundManagerTracks, POBSlider>();

        /// <summary>
        /// Holds only the settings listed in InitComponents. Language and ShowFPS are always
        /// created, so their Init methods index directly; the other Init methods check for their
        /// key first.
        /// </summary>
        private readonly Dictionary<DisplaySetting, DropPanel> displayPanels =
            new Dictionary<DisplaySetting, DropPanel>();

        private readonly Dictionary<GameSetting, DropPanel> gamePanels = new Dictionary<GameSetting, DropPanel>();
        /// <summary>
        /// Every DropPanel from CreateDropPanel, in creation order. InitGeneratedDropPanelsAsync
        /// awaits their InitAsync once all selections have been added.
        /// </summary>
        private readonly List<DropPanel> generatedDropPanels = new List<DropPanel>();
        
        /// <summary>
        /// Lookup table for StartRebindingProcess. It is also scanned for duplicate swaps and for
        /// display refreshes.
        /// </summary>
        private readonly Dictionary<Button, RebindInfo> rebindButtons = new Dictionary<Button, RebindInfo>();
        private readonly Dictionary<MobileLayoutPreset, TMP_Text> mobileLayoutPresetButtons =
            new Dictionary<MobileLayoutPreset, TMP_Text>();
        /// <summary>
        /// Row that RefreshImpactAvailability shows or hides. It is set only when the CombatImpact
        /// panel exists.
        /// </summary>
        private GameObject impactSettingsRoot;
        private POBSlider shakeSlider;
        /// <summary>
        /// Set while an interactive rebind runs. HandleChangeControl does nothing while this is
        /// set, so displays are redrawn only after the operation completes or is cancelled.
        /// </summary>
        private bool isRebinding = false;
        /// <summary>
        /// Pages in navigation order. currentPanelIndex indexes into this list.
        /// </summary>
        private readonly List<PanelInfo> orderedSubPanels = new List<PanelInfo>();

        private PanelInfo currentSubPanel;
        /// <summary>
        /// Kept across OnExit and OnEnter, so reopening the panel returns to the last page viewed;
        /// it starts at page 0.
        /// </summary>
        private int currentPanelIndex;
        private QualityLevel currentQuality;
        private GameObject mobileTouchSettingsRoot;
        private POBSlider mobileControlScaleSlider;
        private POBSlider mobileControlOpacitySlider;
        private POBSlider mobileDeadZoneSlider;
        private POBSlider mobileIdleGhostSlider;
        private TMP_Text hapticsToggleText;
        private TMP_Text floatingToggleText;
        private TMP_Text reduceJuiceToggleText;
        /// <summary>
        /// Debounce window for slider saves. Each new change restarts it, so a continuous drag
        /// writes once, 250 ms after the last movement.
        /// </summary>
        private const int GlobalFloatSaveDelayMs = 250;
        /// <summary>
        /// Latest value per save key. Repeated changes to the same key overwrite each other, so
        /// each key is written once per flush.
        /// </summary>
        private readonly Dictionary<string, float> pendingGlobalFloatSaves = new Dictionary<string, float>();
        /// <summary>
        /// Owns the token of the currently scheduled deferred flush. Every queue call replaces it,
        /// and a flush clears it.
        /// </summary>
        private CancellationTokenSource pendingGlobalFloatSaveCts;
        private DropPanel cursorStylePanel;
        private GameObject cursorStyleRoot;
        private DropPanel cursorParticlePanel;
        private GameObject cursorParticleRoot;

        /// <summary>
        /// Used both as the global save key and as the selection tip key for the ShowFPS option.
        /// </summary>
        public const string ShowFPSKey = "ShowFPS";
        private const string FrameRateKey = "FrameRate";
        private const string VSyncEnabledKey = "VSyncEnabled";
        /// <summary>
        /// Bounds of the mobile sliders. RefreshMobileTouchSettingsControls maps stored values back
        /// into 0..1 using the same bounds, so a scale of 0.975 gives InverseLerp(0.75, 1.2, 0.975)
        /// = 0.5.
        /// </summary>
        private const float MobileControlMinScale = 0.75f;
        private const float MobileControlMaxScale = 1.2f;
        private const float MobileControlMinOpacity = 0.35f;
        private const float MobileDeadZoneMin = 0.05f;
        private const float MobileDeadZoneMax = 0.4f;
        private const float MobileIdleGhostMax = 0.6f;
        public static CombatImpactLevel ImpactLevel { get; private set; } = CombatImpactLevel.Standard;
        public static bool ShowFPS { get; private set; } = true;
        /// <summary>
        /// Guard so EnsureGameplaySettingsLoaded reads the saves once per play session. Resetting
        /// it at SubsystemRegistration clears any value left over from an earlier session when
        /// statics survive between play sessions.
        /// </summary>
        private static bool gameplaySettingsLoaded;
        private List<Resolution> allResolutions;
        /// <summary>
        /// Keyed by the Resolution value, so InitResolution skips any resolution that already has a
        /// button.
        /// </summary>
        private readonly Dictionary<Resolution, Button> resolutions = new Dictionary<Resolution, Button>();
        /// <summary>
        /// Only resolutions whose aspect approximately equals this value get buttons; 1920/1080 and
        /// 1280/720 both qualify, 1366/768 does not.
        /// </summary>
        private const float targetAspectRatio = 16f / 9f;
        private Resolution currentResolution;
        /// <summary>
        /// -1 means uncapped and is shown as "∞". The value is overwritten from the saved setting
        /// in InitRefreshRate.
        /// </summary>
        private int currentFrameRate = 60;
        /// <summary>
        /// Keeps ApplySavedFrameRateIfVSyncOff from applying anything before InitRefreshRate has
        /// read the saved rate, since InitVSync runs first.
        /// </summary>
        private bool frameRateInitialized;
        private ToggleState currentVSync;
        private const string VSyncKey = "VSync";
        public static bool EnableDamageText;
        private const string DamageTextKey = "DamageText";
        public static bool EnableGamepadRumble;
        private const string GamepadRumbleKey = "GamepadRumble";
        private readonly Dictionary<ToggleState, TMP_Text> rumbleButtons = new Dictionary<ToggleState, TMP_Text>();
        private readonly Dictionary<ToggleState, TMP_Text> mouseAimButtons = new Dictionary<ToggleState, TMP_Text>();
        private DropPanel mouseAimPanel;
        public static bool AttackFacesMouse { get; private set; }
        private const string AttackFacesMouseKey = "AttackFacesMouse";
        private readonly Dictionary<ToggleState, TMP_Text> attackFacesMouseButtons = new Dictionary<ToggleState, TMP_Text>();
        /// <summary>
        /// Stored in the shake slider's own units, 0..3, not as a 0..1 ratio.
        /// </summary>
        public static float CameraShakeStr;
        
        private POBSlider vfxIntensitySlider;
        /// <summary>
        /// Range 0..1, matching the VFX slider range, so it needs no scaling.
        /// </summary>
        public static float VFXIntensity = 1f;
        /// <summary>
        /// Also raised during InitVFXIntensity, so listeners receive the loaded value as soon as
        /// the panel initializes.
        /// </summary>
        public static event Action<float> OnVFXIntensityChange;

        /// <summary>
        /// Runs before BeforeSceneLoad, so the guard below is cleared before
        /// EnsureGameplaySettingsLoaded runs at the start of each session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetGameplaySettingsLoadedState()
        {
            gameplaySettingsLoaded = false;
        }

        /// <summary>
        /// Runs automatically before the first scene loads, so the gameplay statics hold saved
        /// values before any scene code reads them. OnInitAsync calls it again, and the flag turns
        /// that second call into a no-op.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void EnsureGameplaySettingsLoaded()
        {
            if (gameplaySettingsLoaded)
            {
                return;
            }

            LoadGameplaySettingsFromSave();
            gameplaySettingsLoaded = true;
        }

        /// <summary>
        /// Re-reads the saves unconditionally, unlike EnsureGameplaySettingsLoaded, for callers
        /// whose global save data has changed during the session.
        /// </summary>
        public static void ReloadGameplaySettingsFromSave()
        {
            LoadGameplaySettingsFromSave();
            gameplaySettingsLoaded = true;
        }

        /// <summary>
        /// The toggles compare the stored string exactly with "On", so any other stored text counts
        /// as off. Defaults: FPS display, damage text and rumble start on, and attack-faces-mouse
        /// starts off.
        /// </summary>
        private static void LoadGameplaySettingsFromSave()
        {
            ShowFPS = ES3Compat.LoadGlobal(ShowFPSKey, "On") == "On";
            EnableDamageText = ES3Compat.LoadGlobal(DamageTextKey, "On") == "On";
            EnableGamepadRumble = ES3Compat.LoadGlobal(GamepadRumbleKey, "On") == "On";
            AttackFacesMouse = ES3Compat.LoadGlobal(AttackFacesMouseKey, "Off") == "On";
            // If the stored text does not parse, this falls back to default(TapDashDirection), the
            // enum's zero value, not to the field initializer.
            TapDashDir = Enum.TryParse(ES3Compat.LoadGlobal(TapDashDirKey, "Backward"), out TapDashDirection savedTapDashDir)
                ? savedTapDashDir
                : default(TapDashDirection);
            // The default of 1 sits in the 0..3 slider range used by InitShakeStrength.
            CameraShakeStr = ES3Compat.LoadGlobal(SaveUtilities.CameraShakeStrKey, 1f);
            VFXIntensity = SaveUtilities.LoadVFXIntensitySettingDefault();
            HitStopIntensity = ES3Compat.LoadGlobal(HitStopIntensityKey, 1f);
            DamageFeedbackIntensity = ES3Compat.LoadGlobal(DamageFeedbackKey, 1f);
            // Uses the same "CombatImpact" key that SetCombatImpact writes.
            ImpactLevel = CombatImpactProfile.Parse(ES3Compat.LoadGlobal("CombatImpact", "Standard"));
        }

        /// <summary>
        /// The order matters. InitComponents must run before every Init that uses displayPanels,
        /// gamePanels, sliders or shakeSlider. InitVSync precedes InitRefreshRate so currentVSync
        /// is known when the frame-rate panel's interactable state is first set. UpdateText runs
        /// once all label maps are filled, and the drop panels' InitAsync is awaited after every
        /// selection has been added.
        /// </summary>
        protected override async UniTask OnInitAsync()
        {
            EnsureGameplaySettingsLoaded();
            InitRebindButtons();
            InitComponents();
            InitLanguage();
            InitVSync();
            InitResolution();
            InitRefreshRate();
            InitShowFPS();
            InitCursorStyle();
            InitCursorParticles();
            InitTapDashDirection();
            InitCombatImpact();
            InitVFXIntensity();
            InitShakeStrength();
            InitGamepadRumble();
            InitHitStopIntensity();
            InitDamageFeedback();
            InitDamageText();
            InitAttackFacesMouse();
            InitMouseAimPreview();
            InitQuality();
            InitAudioVolume();
            InitFullScreenMode();
            UpdateText();
            await InitGeneratedDropPanelsAsync();
            await base.OnInitAsync();
        }

        /// <summary>
        /// Instantiates the drop panels, sliders and page bindings. List order equals creation
        /// order, which is the sibling order under displayPanelContent.
        /// </summary>
        private void InitComponents()
        {
            var commonDisplaySettings = new List<DisplaySetting> { DisplaySetting.Language, DisplaySetting.ShowFPS };
            commonDisplaySettings.Add(DisplaySetting.CursorStyle);
            commonDisplaySettings.Add(DisplaySetting.CursorParticles);
            commonDisplaySettings.AddRange(new[]
            {
                DisplaySetting.Resolution, DisplaySetting.FrameRate, DisplaySetting.FullScreenMode,
                DisplaySetting.VSync, DisplaySetting.Quality
            });
            foreach (var setting in commonDisplaySettings)
            {
                displayPanels[setting] = CreateDropPanel(displayPanelContent);
            }

            // The game drop-downs exist only when gamePanelContent is assigned. Their Init methods
            // check for their key and skip otherwise.
            if (gamePanelContent)
            {
                foreach (var setting in new[]
                         { GameSetting.CombatImpact, GameSetting.TapDashDirection, GameSetting.DamageText, GameSetting.GamepadRumble, GameSetting.AttackFacesMouse })
                {
                    gamePanels[setting] = CreateDropPanel(gamePanelContent);
                }
            }

            // With no game content root, the shake slider goes into the display content instead.
            var shakeParent = gamePanelContent ? gamePanelContent : displayPanelContent;
            shakeSlider = Instantiate(sliderPrefab, shakeParent);

            foreach (MMSoundManager.MMSoundManagerTracks track in Enum.GetValues(typeof(MMSoundManager.MMSoundManagerTracks)))
            {
                sliders[track] = Instantiate(sliderPrefab, volumePanelContent);
            }

            // 绑定子面板切换
            foreach (var entry in subPanels)
            {
                // The foreach variable is new on each iteration, so each page button's lambda
                // selects its own PanelInfo.
                var info = new PanelInfo(entry.Button, entry.Panel);
                orderedSubPanels.Add(info);
                info.Button.onClick.AddListener(() => CheckSubPanel(info));
            }
        }

        /// <summary>
        /// Returns the DropPanel found under a new copy of subPanelPrefab and records it for
        /// deferred initialization. The result is null if the prefab has no DropPanel.
        /// </summary>
        private DropPanel CreateDropPanel(Transform parent)
        {
            var panel = Instantiate(subPanelPrefab, parent).GetComponentInChildren<DropPanel>();
            generatedDropPanels.Add(panel);
            return panel;
        }

        /// <summary>
        /// Initializes each panel in turn, awaiting each before the next. Unity's null check skips
        /// entries that are null or destroyed.
        /// </summary>
        private async UniTask InitGeneratedDropPanelsAsync()
        {
            foreach (var panel in generatedDropPanels)
            {
                if (panel)
                {
                    await panel.InitAsync();
                }
            }
        }

        /// <summary>
        /// Flushes first so a slider change still inside the debounce window is written before the
        /// panel goes away. The cursor event is removed here as well as in OnDisable.
        /// </summary>
        protected override void OnDestroy()
        {
            POBCursorPresentation.FeatureAvailabilityChanged -= HandleCursorFeatureAvailabilityChanged;
            FlushPendingGlobalFloatSaves();
            base.OnDestroy();
            foreach (var info in orderedSubPanels)
            {
                info.Button.onClick.RemoveAllListeners();
            }
        }

        /// <summary>
        /// These handlers are attached only while the panel is enabled. OnEnter re-queries the same
        /// states, because changes made while the panel was disabled were not observed.
        /// </summary>
        private void OnEnable()
        {
            MouseWeaponAim.Changed += RefreshMouseAimPreview;
            CombatImpactProfile.FeatureAvailabilityChanged += RefreshImpactAvailability;
            POBCursorPresentation.FeatureAvailabilityChanged += HandleCursorFeatureAvailabilityChanged;
        }

        private void OnDisable()
        {
            MouseWeaponAim.Changed -= RefreshMouseAimPreview;
            CombatImpactProfile.FeatureAvailabilityChanged -= RefreshImpactAvailability;
            POBCursorPresentation.FeatureAvailabilityChanged -= HandleCursorFeatureAvailabilityChanged;
        }

        /// <summary>
        /// The static input events and button listeners added here are removed in OnExit. Enter and
        /// exit must stay paired, or handlers are added twice. The last line needs at least one sub
        /// panel entry and reopens the page stored in currentPanelIndex.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            RefreshMouseAimPreview();
            RefreshImpactAvailability(CombatImpactProfile.IsFeatureEnabled);
            POBInputManager.UINextPage += NextSettingPage;
            POBInputManager.UIPrePage += PreSettingPage;
            POBInputManager.OnControlChange += HandleChangeControl;
            nextPage.onClick.AddListener(NextSettingPage);
            prePage.onClick.AddListener(PreSettingPage);
            RefreshCursorStyleAvailability(POBCursorPresentation.IsFeatureEnabled);
            RefreshCursorParticleAvailability(POBCursorPresentation.IsFeatureEnabled);
            CheckSubPanel(orderedSubPanels[currentPanelIndex]);
        }

        /// <summary>
        /// Flushes pending slider saves before the base exit logic runs, then detaches the handlers
        /// added in OnEnter.
        /// </summary>
        public override void OnExit()
        {
            FlushPendingGlobalFloatSaves();
            base.OnExit();
            POBInputManager.UINextPage -= NextSettingPage;
            POBInputManager.UIPrePage -= PreSettingPage;
            POBInputManager.OnControlChange -= HandleChangeControl;
            nextPage.onClick.RemoveListener(NextSettingPage);
            prePage.onClick.RemoveListener(PreSettingPage);
        }

        /// <summary>
        /// Raised by SetLanguage after this panel has refreshed its own text.
        /// </summary>
        public static event Action OnLanguageChange;
        /// <summary>
        /// Re-reads every title, selected value and option label from textConfig.UIContent. It runs
        /// at init and after each language change. Page titles pair orderedSubPanels with subPanels
        /// by index, up to the shorter list.
        /// </summary>
        private void UpdateText()
        {
            for (int i = 0; i < orderedSubPanels.Count && i < subPanels.Count; i++)
                orderedSubPanels[i].TMP.text = textConfig.UIContent.GetText(subPanels[i].LocalizationKey);

            foreach (var panel in displayPanels)
            {
                // Cursor panels are skipped here because their titles come from
                // POBCursorPresentation further down.
                if (panel.Key == DisplaySetting.CursorStyle || panel.Key == DisplaySetting.CursorParticles)
                {
                    continue;
                }

                panel.Value.UpdateTitle(textConfig.UIContent.GetText(panel.Key.ToString()));
            }
            foreach (var panel in gamePanels)
            {
                panel.Value.UpdateTitle(textConfig.UIContent.GetText(panel.Key.ToString()));
            }
            RefreshMouseAimPreview();
            if (displayPanels.TryGetValue(DisplaySetting.CursorStyle, out var cursorStylePanel))
                cursorStylePanel.UpdateTitle(POBCursorPresentation.StyleSettingTitle);
            if (displayPanels.TryGetValue(DisplaySetting.CursorParticles, out var cursorParticlePanel))
                cursorParticlePanel.UpdateTitle(POBCursorPresentation.ParticlesSettingTitle);
            // Shows the mode currently in effect on Screen, not the saved setting.
            if (displayPanels.ContainsKey(DisplaySetting.FullScreenMode))
                displayPanels[DisplaySetting.FullScreenMode].UpdateSelected(
                    textConfig.UIContent.GetText(Screen.fullScreenMode.ToString()));
            if (displayPanels.ContainsKey(DisplaySetting.Resolution))
                UpdateResolutionSelectedText();

            if (displayPanels.ContainsKey(DisplaySetting.Quality))
                displayPanels[DisplaySetting.Quality]
                    .UpdateSelected(textConfig.UIContent.GetText(((QualityLevel)QualitySettings.GetQualityLevel()).ToString()));
            if (displayPanels.ContainsKey(DisplaySetting.VSync))
                displayPanels[DisplaySetting.VSync]
                    .UpdateSelected(textConfig.UIContent.GetText(((ToggleState)QualitySettings.vSyncCount).ToString()));
            if (displayPanels.ContainsKey(DisplaySetting.FrameRate))
                displayPanels[DisplaySetting.FrameRate]
                    .UpdateSelected(GetFrameRateSelectedText());
            displayPanels[DisplaySetting.ShowFPS]
                .UpdateSelected(textConfig.UIContent.GetText(((ToggleState)(ShowFPS ? 1 : 0)).ToString()));
            if (displayPanels.TryGetValue(DisplaySetting.CursorStyle, out cursorStylePanel))
                cursorStylePanel.UpdateSelected(POBCursorPresentation.ActiveStyleDisplayName);
            if (displayPanels.TryGetValue(DisplaySetting.CursorParticles, out cursorParticlePanel))
                cursorParticlePanel.UpdateSelected(
                    textConfig.UIContent.GetText(
                        ((ToggleState)(POBCursorPresentation.AreParticlesEnabled ? 1 : 0)).ToString()));
            // Keys are "CombatImpact" plus the level name, for example "CombatImpactStrong"; the
            // same keys label the options in InitCombatImpact.
            foreach (var i in impactButtons)
                i.Value.text = textConfig.UIContent.GetText("CombatImpact" + i.Key);

            if (gamePanels.TryGetValue(GameSetting.CombatImpact, out var impactPanel))
            {
                impactPanel.UpdateSelected(textConfig.UIContent.GetText("CombatImpact" + ImpactLevel));
            }

            if (gamePanels.TryGetValue(GameSetting.TapDashDirection, out var tapDashPanel))
            {
                tapDashPanel.UpdateSelected(textConfig.UIContent.GetText(TapDashDir.ToString()));
            }

            if (gamePanels.TryGetValue(GameSetting.DamageText, out var dmgPanel))
            {
                dmgPanel.UpdateSelected(textConfig.UIContent.GetText(((ToggleState)(EnableDamageText ? 1 : 0)).ToString()));
            }

            if (gamePanels.TryGetValue(GameSetting.GamepadRumble, out var rumblePanel))
            {
                rumblePanel.UpdateSelected(textConfig.UIContent.GetText(((ToggleState)(EnableGamepadRumble ? 1 : 0)).ToString()));
            }

            if (gamePanels.TryGetValue(GameSetting.AttackFacesMouse, out var attackFacesMousePanel))
            {
                attackFacesMousePanel.UpdateSelected(
                    textConfig.UIContent.GetText(((ToggleState)(AttackFacesMouse ? 1 : 0)).ToString()));
            }

            shakeSlider?.UpdateTitle(textConfig.UIContent.GetText("CameraShake"));
            vfxIntensitySlider?.UpdateTitle(textConfig.UIContent.GetText("VFXIntensity"));
            hitStopSlider?.UpdateTitle(textConfig.UIContent.GetText(HitStopIntensityKey));
            damageFeedbackSlider?.UpdateTitle(textConfig.UIContent.GetText(DamageFeedbackKey));
            UpdateMobileTouchSettingsText();

            foreach (var pair in sliders)
            {
                pair.Value.UpdateTitle(textConfig.UIContent.GetText(pair.Key.ToString()));
            }

            // Rebuilt after the page titles change so the navigation row fits the new text.
            naviParent.UpdateLayout();
            foreach (var pair in rebindButtons)
            {
                var info = pair.Value;
                var binding = info.KeyboardBinding;
                // Composite bindings and their parts are titled by the binding's own name; every
                // other binding uses its action's name. That name is then localized.
                string actionName = binding.isComposite ? binding.name : binding.isPartOfComposite ? binding.name : info.Action.name;
                info.TitleText.text = textConfig.UIContent.GetText(actionName);
            }

            foreach (var pair in fullScreenButtons)
            {
                pair.Value.text = textConfig.UIContent.GetText(pair.Key.ToString());
            }

            foreach (var pair in qualityButtons)
            {
                pair.Value.text = textConfig.UIContent.GetText(pair.Key.ToString());
            }

            foreach (var pair in vSyncButtons)
            {
                pair.Value.text = textConfig.UIContent.GetText(pair.Key.ToString());
            }

            foreach (var pair in showFPSButtons)
            {
                pair.Value.text = textConfig.UIContent.GetText(pair.Key.ToString());
            }

            // Only styles that received a button in InitCursorStyle are relabelled, using the
            // style's display name.
            foreach (var option in POBCursorPresentation.AvailableStyles)
            {
                if (cursorStyleButtons.TryGetValue(option.Id, out var styleButton))
                    styleButton.text = option.DisplayName;
            }

            foreach (var pair in cursorParticleButtons)
            {
                pair.Value.text = textConfig.UIContent.GetText(pair.Key.ToString());
            }

            foreach (var pair in tapDashDirectionButtons)
            {
                pair.Value.text = textConfig.UIContent.GetText(pair.Key.ToString());
            }

            foreach (var pair in dmgTextButtons)
            {
                pair.Value.text = textConfig.UIContent.GetText(pair.Key.ToString());
            }

            foreach (var pair in rumbleButtons)
            {
                pair.Value.text = textConfig.UIContent.GetText(pair.Key.ToString());
            }

            foreach (var pair in attackFacesMouseButtons)
            {
                pair.Value.text = textConfig.UIContent.GetText(pair.Key.ToString());
            }
        }

        /// <summary>
        /// Ignores paging input while the panel is inactive in the hierarchy. The index wraps, so
        /// with three pages index 2 goes to 0.
        /// </summary>
        private void NextSettingPage()
        {
            if (!gameObject.activeInHierarchy)
            {
                return;
            }

            currentPanelIndex++;
            if (currentPanelIndex >= orderedSubPanels.Count)
            {
                currentPanelIndex = 0;
            }

            CheckSubPanel(orderedSubPanels[currentPanelIndex]);
        }

        /// <summary>
        /// Wraps backwards, so index 0 goes to the last page, Count - 1.
        /// </summary>
        private void PreSettingPage()
        {
            if (!gameObject.activeInHierarchy)
            {
                return;
            }

            currentPanelIndex--;
            if (currentPanelIndex < 0)
            {
                currentPanelIndex = orderedSubPanels.Count - 1;
            }

            CheckSubPanel(orderedSubPanels[currentPanelIndex]);
        }

        /// <summary>
        /// Syncs currentPanelIndex with the chosen page, so clicking a page button and then paging
        /// continues from that page. It shows every page whose Group matches and hides the rest.
        /// </summary>
        private void CheckSubPanel(PanelInfo info)
        {
            currentPanelIndex = orderedSubPanels.IndexOf(info);

            foreach (var p in orderedSubPanels)
                SetCanvas(p, p.Group == info.Group);
        }

        /// <summary>
        /// Does nothing for entries without a Group. Before changing a page it closes panels
        /// stacked above this one, such as an open drop-down, until this panel is current again.
        /// The title selector receives OnSelect or OnDeselect with a null event to update its
        /// highlight.
        /// </summary>
        private void SetCanvas(PanelInfo info, bool value)
        {
            if (!info.Group)
            {
                return;
            }

            info.Group.gameObject.SetActive(value);
            while (PanelManager.CurrentPanel != this)
            {
                MonoSingleton<PanelManager>.Instance.ClosePanel();
            }

            if (value)
            {
                SetSelected(info.GroupSelector.gameObject);
                info.TitleSelector.OnSelect(null);
            }
            else
            {
                info.TitleSelector.OnDeselect(null);
            }
        }


        /// <summary>
        /// Separator for the "W x H" text built in InitResolution. The saved-resolution lookup
        /// matches only when RuntimeUserSettings.FormatResolution produces the same text.
        /// </summary>
        private static string inner => " x ";

        /// <summary>
        /// Candidate list: the configured mainstream resolutions, plus the current screen size and
        /// the saved size when no entry already has that width and height.
        /// </summary>
        private void InitResolution()
        {
            if (!displayPanels.ContainsKey(DisplaySetting.Resolution))
            {
                return;
            }

            var current = Screen.currentResolution;
            var savedResolution = RuntimeUserSettings.Current.Resolution;
            allResolutions = panelConfig.MainstreamResolutions.ToList();
            float aspectRatio = (float)current.width / current.height;
            string loadValue = RuntimeUserSettings.FormatResolution(savedResolution);

            if (!allResolutions.Exists(res => res.width == current.width && res.height == current.height))
            {
                allResolutions.Add(current);
            }

            if (!allResolutions.Exists(res => res.width == savedResolution.width && res.height == savedResolution.height))
            {
                allResolutions.Add(savedResolution);
            }

            // FirstOrDefault returns a zeroed Resolution when no entry's text matches the saved
            // text. The size check below catches that case.
            currentResolution = allResolutions.FirstOrDefault(res => $"{res.width}{inner}{res.height}" == loadValue);
            if (currentResolution.width <= 0 || currentResolution.height <= 0)
            {
                // Fallback: use the screen's own resolution if it is 16:9, otherwise the closest
                // candidate. On a 2560x1080 screen this picks the closest 16:9 entry.
                currentResolution = Mathf.Approximately(aspectRatio, targetAspectRatio)
                    ? current
                    : GetClosestResolution(current, allResolutions);
            }

            foreach (var res in allResolutions)
            {
                float resAspectRatio = (float)res.width / res.height;

                // Only 16:9 entries get a button, so a non-16:9 screen size that was added to the
                // list has no selection.
                if (Mathf.Approximately(resAspectRatio, targetAspectRatio) && !resolutions.ContainsKey(res))
                {
                    var text = res.width + inner + res.height;
                    // The lambda captures this iteration's res, so each button applies its own
                    // size. The saved text is passed so the panel can mark the matching entry.
                    resolutions[res] = displayPanels[DisplaySetting.Resolution].AddSelection(() =>
                    {
                        SetResolution(res);
                    }, loadValue, nameof(Resolution), text, text, false);
                }
            }
        }

        /// <summary>
        /// Prefers 16:9 candidates and falls back to the full list only when none exist. Both paths
        /// sort by aspect difference, then by width difference. Among 16:9 entries the aspect term
        /// is about 0 for all, so a 1366x768 screen picks 1280x720 over 1920x1080 (86 against 554
        /// pixels). The list must be non-empty, because First throws otherwise; InitResolution
        /// always passes at least the current screen size.
        /// </summary>
        private Resolution GetClosestResolution(Resolution current, List<Resolution> mainResolutions)
        {
            var compatibles = mainResolutions
                .Where(res => Mathf.Approximately((float)res.width / res.height, targetAspectRatio))
                .ToList();

            if (!compatibles.Any())
            {
                return mainResolutions
                    .OrderBy(res => Mathf.Abs((float)res.width / res.height - (float)current.width / current.height))
                    .ThenBy(res => Mathf.Abs(res.width - current.width))
                    .First();
            }

            return compatibles
                .OrderBy(res => Mathf.Abs((float)res.width / res.height - (float)current.width / current.height))
                .ThenBy(res => Mathf.Abs(res.width - current.width))
                .First();
        }

        /// <summary>
        /// Persists through RuntimeUserSettings, then refreshes the selected label from
        /// currentResolution.
        /// </summary>
        private void SetResolution(Resolution resolution)
        {
            currentResolution = resolution;
            RuntimeUserSettings.SetResolution(resolution);
            UpdateResolutionSelectedText();
        }

        private void UpdateResolutionSelectedText()
        {
            if (!displayPanels.ContainsKey(DisplaySetting.Resolution))
            {
                return;
            }

            displayPanels[DisplaySetting.Resolution].UpdateSelected(RuntimeUserSettings.FormatResolution(currentResolution));
        }

        /// <summary>
        /// Returns early when the FrameRate panel is absent. The monitor rate is rounded, so 59.94
        /// Hz counts as 60.
        /// </summary>
        private void InitRefreshRate()
        {
            if (!displayPanels.ContainsKey(DisplaySetting.FrameRate))
            {
                return;
            }

            int savedFrameRate = RuntimeUserSettings.Current.FrameRate;
            int currentRefreshRate = Mathf.RoundToInt((float)Screen.currentResolution.refreshRateRatio.value);
            currentFrameRate = NormalizeFrameRateForUi(savedFrameRate, currentRefreshRate);

            string selectedValue = FormatFrameRateValue(currentFrameRate);
            // Options are the configured rates plus the monitor rate and the positive saved rate,
            // sorted ascending. With configured {30, 60, 120, -1}, monitor 144 and saved 60, the
            // list is {-1, 30, 60, 120, 144}, so the uncapped -1 entry comes first.
            var supportedFrames = BuildSupportedFrameRates(currentRefreshRate, currentFrameRate, panelConfig.SupportFrame);

            foreach (var frame in supportedFrames)
            {
                // -1 is shown as "∞", the same text FormatFrameRateValue produces, so the
                // selected-value comparison matches.
                string text = frame == -1 ? "∞" : frame.ToString();
                displayPanels[DisplaySetting.FrameRate].AddSelection(
                    () => { SetRefreshRate(frame); },
                    selectedValue,
                    FrameRateKey,
                    text,
                    text,
                    false);
            }

            // Marks the saved rate as known before the panel is enabled or disabled according to
            // the current VSync state.
            frameRateInitialized = true;
            UpdateFrameRateInteractableState();
        }

        /// <summary>
        /// Persists the cap through RuntimeUserSettings, then refreshes the panel's label and
        /// interactable state.
        /// </summary>
        private void SetRefreshRate(int rate)
        {
            currentFrameRate = rate;
            RuntimeUserSettings.SetFrameRate(rate);

            UpdateFrameRateInteractableState();
        }

        /// <summary>
        /// Re-applies the stored cap when VSync is off. It does nothing before InitRefreshRate has
        /// run or while VSync is on.
        /// </summary>
        private void ApplySavedFrameRateIfVSyncOff()
        {
            if (!frameRateInitialized || currentVSync == ToggleState.On)
            {
                return;
            }

            SetRefreshRate(currentFrameRate);
        }

        /// <summary>
        /// While VSync is on, the frame-rate panel cannot be used and shows the VSyncEnabled text
        /// instead of a number.
        /// </summary>
        private void UpdateFrameRateInteractableState()
        {
            if (!displayPanels.TryGetValue(DisplaySetting.FrameRate, out var panel))
            {
                return;
            }

            bool vSyncOn = currentVSync == ToggleState.On;
            panel.SetInteractable(!vSyncOn);
            panel.UpdateSelected(GetFrameRateSelectedText());
        }

        /// <summary>
        /// With VSync off this returns the current cap, for example "60" or "∞" for -1.
        /// </summary>
        private string GetFrameRateSelectedText()
        {
            if (currentVSync == ToggleState.On)
            {
                return textConfig.UIContent.GetText(VSyncEnabledKey);
            }

            return FormatFrameRateValue(currentFrameRate);
        }

        /// <summary>
        /// The saved rate is added only when positive, so 0 or -1 adds nothing. The monitor rate is
        /// added whenever it is absent.
        /// </summary>
        private static List<int> BuildSupportedFrameRates(int currentRefreshRate, int savedFrameRate,
            IEnumerable<int> configuredFrames)
        {
            var frames = new List<int>(configuredFrames);
            if (!frames.Contains(currentRefreshRate))
            {
                frames.Add(currentRefreshRate);
            }

            if (savedFrameRate > 0 && !frames.Contains(savedFrameRate))
            {
                frames.Add(savedFrameRate);
            }

            frames.Sort();
            return frames;
        }

        /// <summary>
        /// Adds a rate only if it is positive, not above a positive refresh rate and not already
        /// listed. A refresh rate of 0 or less means no upper limit, so (list, 90, 60) adds nothing
        /// and (list, 90, 0) adds 90.
        /// </summary>
        private static void AddMobileFrameRate(List<int> frameRates, int frameRate, int currentRefreshRate)
        {
            if (frameRate <= 0)
            {
                return;
            }

            if (currentRefreshRate > 0 && frameRate > currentRefreshRate)
            {
                return;
            }

            if (!frameRates.Contains(frameRate))
            {
                frameRates.Add(frameRate);
            }
        }

        /// <summary>
        /// Returns the saved rate unchanged; currentRefreshRate does not affect the result.
        /// </summary>
        private static int NormalizeFrameRateForUi(int frameRate, int currentRefreshRate)
        {
            return frameRate;
        }

        private static string FormatFrameRateValue(int rate)
        {
            if (rate == -1)
            {
                return "∞";
            }

            return rate.ToString();
        }

        /// <summary>
        /// Offers only the FullScreenMode values other than MaximizedWindow and
        /// ExclusiveFullScreen. The saved mode's name marks the selected entry.
        /// </summary>
        private void InitFullScreenMode()
        {
            if (!displayPanels.ContainsKey(DisplaySetting.FullScreenMode))
            {
                return;
            }

            string tip = "FullScreenMode";
            string selectedValue = RuntimeUserSettings.Current.FullScreenMode.ToString();
            foreach (FullScreenMode mode in Enum.GetValues(typeof(FullScreenMode)))
            {
                if (mode == FullScreenMode.MaximizedWindow || mode == FullScreenMode.ExclusiveFullScreen)
                {
                    continue;
                }

                string text = mode.ToString();
                var button = displayPanels[DisplaySetting.FullScreenMode].AddSelection(() =>
                {
                    SetFullScreenMode(mode);
                }, selectedValue, tip, text, text, true);
                fullScreenButtons[mode] = button.GetComponentInChildren<TMP_Text>();
            }
        }

        private void SetFullScreenMode(FullScreenMode mode)
        {
            RuntimeUserSettings.SetFullscreenMode(mode);
        }

        /// <summary>
        /// The value passed to each selection is the language code and the label is its native
        /// name. Every language other than "zh-CN" is prefixed "(Beta)". The language-name font is
        /// applied once all selections exist.
        /// </summary>
        private void InitLanguage()
        {
            string selectedValue = RuntimeUserSettings.Current.LanguageCode;
            foreach (var language in panelConfig.SupportLanguage)
            {
                string text = LocalizationUtilities.GetNativeName(language);
                if (language != "zh-CN")
                {
                    text = "(Beta)" + text;
                }

                displayPanels[DisplaySetting.Language].AddSelection(() =>
                {
                    SetLanguage(language);
                }, selectedValue, "Language", language, text, false);
            }

            displayPanels[DisplaySetting.Language].UseLanguageNameFontForSelections();
        }

        /// <summary>
        /// Saves first so the lookups that follow use the new language. Then it clears the
        /// save-slot text cache and refreshes this panel before notifying listeners and re-syncing
        /// text shadows.
        /// </summary>
        private void SetLanguage(string language)
        {
            RuntimeUserSettings.SetLanguage(language);
            SaveSlotButton.ClearLocalizationCache();
            UpdateText();
            OnLanguageChange?.Invoke();
            TMPTrueShadowSync.ApplyLanguageChange();
        }

        /// <summary>
        /// Loads the saved VSync state into currentVSync, which the frame-rate methods read
        /// afterwards.
        /// </summary>
        private void InitVSync()
        {
            if (!displayPanels.ContainsKey(DisplaySetting.VSync))
            {
                return;
            }

            currentVSync = RuntimeUserSettings.Current.VSync;

            string selectedValue = currentVSync.ToString();
            foreach (ToggleState vSync in Enum.GetValues(typeof(ToggleState)))
            {
                string text = vSync.ToString();
                var button = displayPanels[DisplaySetting.VSync].AddSelection(() =>
                {
                    SetVSync(vSync);
                }, selectedValue, VSyncKey, text, text, true);
                vSyncButtons[vSync] = button.GetComponentInChildren<TMP_Text>();
            }
        }

        /// <summary>
        /// Turning VSync off re-applies the stored frame cap. Turning it on only saves the toggle.
        /// In both cases the frame-rate panel's state and label are updated.
        /// </summary>
        private void SetVSync(ToggleState toggle)
        {
            currentVSync = toggle;
            RuntimeUserSettings.SetVSync(toggle);
            if (toggle == ToggleState.Off)
            {
                ApplySavedFrameRateIfVSyncOff();
            }

            UpdateFrameRateInteractableState();
        }

        /// <summary>
        /// Marks the option matching the loaded ShowFPS static. The FPS panel is always created, so
        /// no key check is needed.
        /// </summary>
        private void InitShowFPS()
        {
            string selectedValue = ((ToggleState)(ShowFPS ? 1 : 0)).ToString();
        
            foreach (ToggleState state in Enum.GetValues(typeof(ToggleState)))
            {
                string text = state.ToString();
                var button = displayPanels[DisplaySetting.ShowFPS].AddSelection(() =>
                {
                    SetShowFPS(state);
                }, selectedValue, ShowFPSKey, text, text, true, true);
                showFPSButtons[state] = button.GetComponentInChildren<TMP_Text>();
            }
        }
        
        public static event Action<bool> OnShowFPSChange;

        /// <summary>
        /// Saves "On" or "Off", matching the exact comparison in LoadGameplaySettingsFromSave, then
        /// notifies listeners.
        /// </summary>
        private void SetShowFPS(ToggleState state)
        {
            ShowFPS = state == ToggleState.On;
            ES3Compat.SaveGlobal(ShowFPSKey, state.ToString());
            OnShowFPSChange?.Invoke(ShowFPS);
        }

        /// <summary>
        /// The root is the drop panel's parent, the prefab copy, so hiding it removes the whole
        /// row. Selections call SetSessionStyle, and the extra click listener updates the shown
        /// name from the active style.
        /// </summary>
        private void InitCursorStyle()
        {
            if (!displayPanels.TryGetValue(DisplaySetting.CursorStyle, out cursorStylePanel))
            {
                return;
            }

            cursorStyleRoot = cursorStylePanel.transform.parent
                ? cursorStylePanel.transform.parent.gameObject
                : cursorStylePanel.gameObject;

            string selectedValue = POBCursorPresentation.ActiveStyleId;
            foreach (var option in POBCursorPresentation.AvailableStyles)
            {
                string styleId = option.Id;
                var button = cursorStylePanel.AddSelection(() => POBCursorPresentation.SetSessionStyle(styleId), selectedValue,
                    string.Empty, styleId, option.DisplayName, false, false, false);
                button.onClick.AddListener(() =>
                    cursorStylePanel.UpdateSelected(POBCursorPresentation.ActiveStyleDisplayName));
                cursorStyleButtons[styleId] = button.GetComponentInChildren<TMP_Text>();
            }

            RefreshCursorStyleAvailability(POBCursorPresentation.IsFeatureEnabled);
        }

        /// <summary>
        /// Like InitCursorStyle, but with an On and Off pair that sets the session particle flag.
        /// The initial choice comes from AreParticlesEnabled.
        /// </summary>
        private void InitCursorParticles()
        {
            if (!displayPanels.TryGetValue(DisplaySetting.CursorParticles, out cursorParticlePanel))
            {
                return;
            }

            cursorParticleRoot = cursorParticlePanel.transform.parent
                ? cursorParticlePanel.transform.parent.gameObject
                : cursorParticlePanel.gameObject;

            string selectedValue = ((ToggleState)(POBCursorPresentation.AreParticlesEnabled ? 1 : 0)).ToString();
            foreach (ToggleState state in Enum.GetValues(typeof(ToggleState)))
            {
                string text = state.ToString();
                var button = cursorParticlePanel.AddSelection(
                    () => POBCursorPresentation.SetSessionParticlesEnabled(state == ToggleState.On), selectedValue,
                    string.Empty, text, text, true, false, false);
                cursorParticleButtons[state] = button.GetComponentInChildren<TMP_Text>();
            }

            RefreshCursorParticleAvailability(POBCursorPresentation.IsFeatureEnabled);
        }

        /// <summary>
        /// Called on the cursor availability event; refreshes both cursor rows with the same flag.
        /// </summary>
        private void HandleCursorFeatureAvailabilityChanged(bool available)
        {
            RefreshCursorStyleAvailability(available);
            RefreshCursorParticleAvailability(available);
        }

        /// <summary>
        /// When the feature becomes unavailable while its drop-down is the top panel, that
        /// drop-down is closed first. The row is toggled only when its state differs, and the
        /// display content layout is rebuilt so the remaining rows close the gap.
        /// </summary>
        private void RefreshCursorStyleAvailability(bool available)
        {
            if (!cursorStyleRoot)
            {
                return;
            }

            if (!available && PanelManager.CurrentPanel == cursorStylePanel && MonoSingleton<PanelManager>.Instance)
            {
                MonoSingleton<PanelManager>.Instance.ClosePanel();
            }

            if (cursorStyleRoot.activeSelf == available)
            {
                return;
            }

            cursorStyleRoot.SetActive(available);
            (displayPanelContent as RectTransform)?.UpdateLayout();
        }

        /// <summary>
        /// Same rules as RefreshCursorStyleAvailability, applied to the particle row and its
        /// drop-down.
        /// </summary>
        private void RefreshCursorParticleAvailability(bool available)
        {
            if (!cursorParticleRoot)
            {
                return;
            }

            if (!available && PanelManager.CurrentPanel == cursorParticlePanel && MonoSingleton<PanelManager>.Instance)
            {
                MonoSingleton<PanelManager>.Instance.ClosePanel();
            }

            if (cursorParticleRoot.activeSelf == available)
            {
                return;
            }

            cursorParticleRoot.SetActive(available);
            (displayPanelContent as RectTransform)?.UpdateLayout();
        }

        /// <summary>
        /// Skips setup when the DamageText panel does not exist. The initial choice follows the
        /// loaded EnableDamageText static.
        /// </summary>
        private void InitDamageText()
        {
            if (!gamePanels.ContainsKey(GameSetting.DamageText))
            {
                return;
            }

            string selectedValue = ((ToggleState)(EnableDamageText ? 1 : 0)).ToString();
            foreach (ToggleState state in Enum.GetValues(typeof(ToggleState)))
            {
                string text = state.ToString();
                var button = gamePanels[GameSetting.DamageText].AddSelection(() =>
                {
                    SetDamageText(state);
                }, selectedValue, DamageTextKey, text, text, true, true);
                dmgTextButtons[state] = button.GetComponentInChildren<TMP_Text>();
            }
        }

        /// <summary>
        /// Updates the static read elsewhere and saves "On" or "Off" under the key
        /// LoadGameplaySettingsFromSave reads.
        /// </summary>
        private void SetDamageText(ToggleState state)
        {
            EnableDamageText = state == ToggleState.On;
            ES3Compat.SaveGlobal(DamageTextKey, state.ToString());
        }

        private void InitGamepadRumble()
        {
            if (!gamePanels.TryGetValue(GameSetting.GamepadRumble, out _))
            {
                return;
            }

            string selectedValue = ((ToggleState)(EnableGamepadRumble ? 1 : 0)).ToString();
            foreach (ToggleState state in Enum.GetValues(typeof(ToggleState)))
            {
                string text = state.ToString();
                var button = gamePanels[GameSetting.GamepadRumble].AddSelection(() =>
                {
                    SetGamepadRumble(state);
                }, selectedValue, GamepadRumbleKey, text, text, true, true);
                rumbleButtons[state] = button.GetComponentInChildren<TMP_Text>();
            }
        }

        /// <summary>
        /// Turning rumble off stops any running output right away: effect-manager haptics, the Nice
        /// Vibrations controller (its exceptions are ignored) and the current gamepad's motors.
        /// Turning it on only saves the flag.
        /// </summary>
        private void SetGamepadRumble(ToggleState state)
        {
            EnableGamepadRumble = state == ToggleState.On;
            ES3Compat.SaveGlobal(GamepadRumbleKey, state.ToString());
            if (!EnableGamepadRumble)
            {
                EffectManager.StopHaptics();
                try
                {
                    Lofelt.NiceVibrations.HapticController.Stop();
                }
                catch
                {
                }

                var gamepad = Gamepad.current;
                gamepad?.SetMotorSpeeds(0f, 0f);
            }
        }

        private void InitMouseAimPreview() { }

        /// <summary>
        /// Returns when mouseAimPanel is unset. Otherwise the row is visible only while
        /// MouseWeaponAim reports availability, its title is picked by language code with English
        /// as the default, and the selected text follows MouseWeaponAim.Enabled.
        /// </summary>
        private void RefreshMouseAimPreview()
        {
            if (!mouseAimPanel)
            {
                return;
            }

            bool directionalFacing = MouseWeaponAim.IsAvailable;
            (mouseAimPanel.transform.parent ? mouseAimPanel.transform.parent.gameObject : mouseAimPanel.gameObject)
                .SetActive(directionalFacing);

            mouseAimPanel.UpdateTitle(RuntimeUserSettings.Current.LanguageCode switch
            {
                "zh-CN" => "鼠标瞄准（预览）",
                "zh-TW" => "滑鼠瞄準（預覽）",
                "ja-JP" => "マウス照準（プレビュー）",
                "ko-KR" => "마우스 조준 (미리 보기)",
                _ => "Mouse aim (preview)"
            });
            mouseAimPanel.UpdateSelected(textConfig.UIContent.GetText(((ToggleState)(MouseWeaponAim.Enabled ? 1 : 0)).ToString()));
            foreach (var pair in mouseAimButtons)
                pair.Value.text = textConfig.UIContent.GetText(pair.Key.ToString());
        }
        
        /// <summary>
        /// Skips setup when the AttackFacesMouse panel does not exist. The initial choice follows
        /// the loaded static.
        /// </summary>
        private void InitAttackFacesMouse()
        {
            if (!gamePanels.TryGetValue(GameSetting.AttackFacesMouse, out var panel))
            {
                return;
            }

            string selectedValue = ((ToggleState)(AttackFacesMouse ? 1 : 0)).ToString();
            foreach (ToggleState state in Enum.GetValues(typeof(ToggleState)))
            {
                string text = state.ToString();
                var button = panel.AddSelection(() =>
                {
                    SetAttackFacesMouse(state);
                }, selectedValue, AttackFacesMouseKey, text, text, true, true);
                attackFacesMouseButtons[state] = button.GetComponentInChildren<TMP_Text>();
            }
        }

        /// <summary>
        /// Saves "On" or "Off", matching the comparison made when loading, whose default is "Off".
        /// </summary>
        private void SetAttackFacesMouse(ToggleState state)
        {
            AttackFacesMouse = state == ToggleState.On;
            ES3Compat.SaveGlobal(AttackFacesMouseKey, state.ToString());
        }

	        /// <summary>
	        /// Offers four levels in a fixed order, Gentle to Ultra. Each label key is
	        /// "CombatImpact" plus the level name, and the initial choice is the current
	        /// ImpactLevel. The row's visibility then follows the feature flag.
	        /// </summary>
	        private void InitCombatImpact()
	        {
	            if (!gamePanels.TryGetValue(GameSetting.CombatImpact, out var panel))
	            {
	                return;
	            }
                impactSettingsRoot = panel.transform.parent ? panel.transform.parent.gameObject : panel.gameObject;

	            CombatImpactLevel[] levels = {
	                CombatImpactLevel.Gentle,
	                CombatImpactLevel.Standard,
	                CombatImpactLevel.Strong,
	                CombatImpactLevel.Ultra
	            };
	            foreach (var level in levels)
	            {
	                var button = panel.AddSelection(() =>
	                {
	                    SetCombatImpact(level);
	                }, ImpactLevel.ToString(), "CombatImpact", level.ToString(),
                    "CombatImpact" + level, true, false, false);
	                impactButtons[level] = button.GetComponentInChildren<TMP_Text>();
	            }
                RefreshImpactAvailability(CombatImpactProfile.IsFeatureEnabled);
	        }

        /// <summary>
        /// Shows or hides the impact row. Unlike the cursor refreshes, it does not close an open
        /// drop-down.
        /// </summary>
        private void RefreshImpactAvailability(bool available)
        {
            if (impactSettingsRoot)
            {
                impactSettingsRoot.SetActive(available);
            }
        }

	        /// <summary>
	        /// Re-raises the damage-feedback event with the current value, so listeners recompute
	        /// after the impact level changes.
	        /// </summary>
	        internal static void RefreshImpactFeedback()
	        {
	            OnDamageFeedbackChange?.Invoke(DamageFeedbackIntensity);
	        }

	        /// <summary>
	        /// Static so other code can set the level. The level's name goes through
	        /// CombatImpactProfile.Parse, and the parsed name is saved under the key the loader
	        /// reads.
	        /// </summary>
	        public static void SetCombatImpact(CombatImpactLevel level)
        {
            ImpactLevel = CombatImpactProfile.Parse(level.ToString());
            ES3Compat.SaveGlobal("CombatImpact", ImpactLevel.ToString());
	            RefreshImpactFeedback();
        }

        /// <summary>
        /// The slider spans 0 to 3 in steps of 0.1, while UpdateValue takes a 0..1 ratio, so a
        /// stored strength of 1.5 is passed as 0.5. The listener is attached before the value is
        /// pushed in. ApplyCameraShakeStr then reads the slider back into the static.
        /// </summary>
        private void InitShakeStrength()
        {
            shakeSlider.Init(0, 3f, 0.1f);
            shakeSlider.Slider.onValueChanged.AddListener(_ => SetCameraShakeStr());
            shakeSlider.UpdateValue(CameraShakeStr / 3);
            ApplyCameraShakeStr();
        }

        /// <summary>
        /// Applies right away but only queues the save, so dragging does not write on every change.
        /// </summary>
        private void SetCameraShakeStr()
        {
            ApplyCameraShakeStr();
            QueueGlobalFloatSave(SaveUtilities.CameraShakeStrKey, CameraShakeStr);
        }

        /// <summary>
        /// Pushes the slider's normalized position back through UpdateValue, then takes the
        /// underlying Slider.value, in 0..3 units, as the stored strength.
        /// </summary>
        private void ApplyCameraShakeStr()
        {
            var slider = shakeSlider;
            float a = slider.GetNormalizedValue();
            slider.UpdateValue(a);
            CameraShakeStr = slider.Slider.value;
        }
        
        /// <summary>
        /// Range 0..1, so the stored intensity goes to UpdateValue without scaling.
        /// ApplyVFXIntensity raises the change event once during init.
        /// </summary>
        private void InitVFXIntensity()
        {
            vfxIntensitySlider = Instantiate(sliderPrefab,
                gamePanelContent ? gamePanelContent : displayPanelContent);
            vfxIntensitySlider.Init(0f, 1f, 0.1f);
            vfxIntensitySlider.Slider.onValueChanged.AddListener(_ => SetVFXIntensity());
            vfxIntensitySlider.UpdateValue(VFXIntensity);
            vfxIntensitySlider.UpdateTitle(textConfig.UIContent.GetText("VFXIntensity"));
            ApplyVFXIntensity();
        }

        /// <summary>
        /// Applies and notifies immediately and leaves the disk write to the debounced queue.
        /// </summary>
        private void SetVFXIntensity()
        {
            ApplyVFXIntensity();
            QueueGlobalFloatSave(SaveUtilities.VFXIntensityKey, VFXIntensity);
        }

        /// <summary>
        /// Normalizes, writes back, stores Slider.value and notifies listeners. This same step
        /// serves init and every user change.
        /// </summary>
        private void ApplyVFXIntensity()
        {
            float normalized = vfxIntensitySlider.GetNormalizedValue();
            vfxIntensitySlider.UpdateValue(normalized);
            VFXIntensity = vfxIntensitySlider.Slider.value;
            OnVFXIntensityChange?.Invoke(VFXIntensity);
        }

        /// <summary>
        /// Stored in 0..3 slider units.
        /// </summary>
        public static float HitStopIntensity = 1f;
        private const string HitStopIntensityKey = "HitStopIntensity";
        private POBSlider hitStopSlider;

        /// <summary>
        /// Same 0..3 scaling as the shake slider, so a stored value of 3 shows as a full slider.
        /// </summary>
        private void InitHitStopIntensity()
        {
            hitStopSlider = Instantiate(sliderPrefab,
                gamePanelContent ? gamePanelContent : displayPanelContent);
            hitStopSlider.Init(0f, 3f, 0.1f);
            hitStopSlider.Slider.onValueChanged.AddListener(_ => SetHitStopIntensity());
            hitStopSlider.UpdateValue(HitStopIntensity / 3f);
            hitStopSlider.UpdateTitle(textConfig.UIContent.GetText(HitStopIntensityKey));
            ApplyHitStopIntensity();
        }

        private void SetHitStopIntensity()
        {
            ApplyHitStopIntensity();
            QueueGlobalFloatSave(HitStopIntensityKey, HitStopIntensity);
        }

        /// <summary>
        /// Updates the static only; no event is raised for hit stop.
        /// </summary>
        private void ApplyHitStopIntensity()
        {
            float normalized = hitStopSlider.GetNormalizedValue();
            hitStopSlider.UpdateValue(normalized);
            HitStopIntensity = hitStopSlider.Slider.value;
        }

        public static float DamageFeedbackIntensity = 1f;
        private const string DamageFeedbackKey = "DamageFeedback";
        private POBSlider damageFeedbackSlider;

        public static event Action<float> OnDamageFeedbackChange;

        /// <summary>
        /// Same 0..3 scaling as the hit-stop slider. The apply step raises OnDamageFeedbackChange
        /// during init.
        /// </summary>
        private void InitDamageFeedback()
        {
            damageFeedbackSlider = Instantiate(sliderPrefab,
                gamePanelContent ? gamePanelContent : displayPanelContent);
            damageFeedbackSlider.Init(0f, 3f, 0.1f);
            damageFeedbackSlider.Slider.onValueChanged.AddListener(_ => SetDamageFeedback());
            damageFeedbackSlider.UpdateValue(DamageFeedbackIntensity / 3f);
            damageFeedbackSlider.UpdateTitle(textConfig.UIContent.GetText(DamageFeedbackKey));
            ApplyDamageFeedback();
        }

        private void SetDamageFeedback()
        {
            ApplyDamageFeedback();
            QueueGlobalFloatSave(DamageFeedbackKey, DamageFeedbackIntensity);
        }

        /// <summary>
        /// Stores Slider.value in 0..3 units and notifies listeners. RefreshImpactFeedback raises
        /// the same event later with this value.
        /// </summary>
        private void ApplyDamageFeedback()
        {
            float normalized = damageFeedbackSlider.GetNormalizedValue();
            damageFeedbackSlider.UpdateValue(normalized);
            DamageFeedbackIntensity = damageFeedbackSlider.Slider.value;
            OnDamageFeedbackChange?.Invoke(DamageFeedbackIntensity);
        }

        /// <summary>
        /// The initializer applies until the loader runs. If the saved text fails to parse, the
        /// loader sets the enum's zero value instead.
        /// </summary>
        public static TapDashDirection TapDashDir = TapDashDirection.Backward;
        private const string TapDashDirKey = "TapDashDirection";

        /// <summary>
        /// Offers one option per TapDashDirection value, labelled by the enum name. The initial
        /// choice is the current static.
        /// </summary>
        private void InitTapDashDirection()
        {
            if (!gamePanels.TryGetValue(GameSetting.TapDashDirection, out var panel))
            {
                return;
            }

            string selectedValue = TapDashDir.ToString();
            foreach (TapDashDirection direction in Enum.GetValues(typeof(TapDashDirection)))
            {
                string text = direction.ToString();
                var button = panel.AddSelection(() =>
                {
                    SetTapDashDirection(direction);
                }, selectedValue, TapDashDirKey, text, text, true, true);
                tapDashDirectionButtons[direction] = button.GetComponentInChildren<TMP_Text>();
            }
        }

        /// <summary>
        /// Saves the enum name, which Enum.TryParse in LoadGameplaySettingsFromSave reads back.
        /// </summary>
        private void SetTapDashDirection(TapDashDirection direction)
        {
            TapDashDir = direction;
            ES3Compat.SaveGlobal(TapDashDirKey, direction.ToString());
        }

        /// <summary>
        /// Offers one option per QualityLevel value, and each callback passes the level as an int.
        /// The saved quality's name marks the selected entry.
        /// </summary>
        private void InitQuality()
        {
            if (!displayPanels.ContainsKey(DisplaySetting.Quality))
            {
                return;
            }

            string selectedValue = RuntimeUserSettings.Current.Quality.ToString();
            foreach (QualityLevel level in Enum.GetValues(typeof(QualityLevel)))
            {
                string text = level.ToString();

                var button = displayPanels[DisplaySetting.Quality].AddSelection(() =>
                {
                    SetQuality((int)level);
                }, selectedValue, "Quality", text, text, true);
                qualityButtons[level] = button.GetComponentInChildren<TMP_Text>();
            }
        }

        /// <summary>
        /// After saving the quality, the stored VSync choice is applied again, and with it the
        /// frame cap when VSync is off, so both sit on top of the new quality level.
        /// </summary>
        private void SetQuality(int qualityLevel)
        {
            RuntimeUserSettings.SetQuality((QualityLevel)qualityLevel);
            SetVSync(currentVSync);
        }

        private void InitAudioVolume()
        {
            foreach (var pair in sliders)
            {
                InitSlider(pair.Value, pair.Key);
            }
        }

        /// <summary>
        /// The listener is attached before the saved volume is pushed in, so any change event
        /// raised by UpdateValue goes through SetAudioVolume.
        /// </summary>
        private void InitSlider(POBSlider slider, MMSoundManager.MMSoundManagerTracks key)
        {
            slider.Slider.onValueChanged.AddListener(a => SetAudioVolume(key));
            slider.UpdateValue(RuntimeUserSettings.Current.GetAudioVolume(key));
        }

        /// <summary>
        /// Uses the normalized 0..1 position for both the runtime setting and the save. The track's
        /// enum name is the save key.
        /// </summary>
        private void SetAudioVolume(MMSoundManager.MMSoundManagerTracks key)
        {
            var slider = sliders[key];
            float a = slider.GetNormalizedValue();
            slider.UpdateValue(a);

            RuntimeUserSettings.SetAudioVolume(key, a);
            QueueGlobalFloatSave(key.ToString(), a);
        }

        /// <summary>
        /// Debounces saves: changes at 0, 100 and 200 ms cancel the first two scheduled flushes,
        /// and one write of the latest value per key happens about 450 ms after the first change.
        /// The old source is cancelled before it is disposed, so its pending delay ends through
        /// cancellation.
        /// </summary>
        private void QueueGlobalFloatSave(string key, float value)
        {
            pendingGlobalFloatSaves[key] = value;
            pendingGlobalFloatSaveCts?.Cancel();
            pendingGlobalFloatSaveCts?.Dispose();
            pendingGlobalFloatSaveCts = new CancellationTokenSource();
            FlushPendingGlobalFloatSavesDeferredAsync(pendingGlobalFloatSaveCts.Token).Forget();
        }

        /// <summary>
        /// Runs fire-and-forget. Cancellation is the normal outcome for every superseded change.
        /// </summary>
        private async UniTaskVoid FlushPendingGlobalFloatSavesDeferredAsync(CancellationToken ct)
        {
            try
            {
                // The true argument ignores time scale, so the delay still elapses while
                // Time.timeScale is 0, for example when the game is paused.
                await UniTask.Delay(GlobalFloatSaveDelayMs, true, PlayerLoopTiming.Update, ct);
                FlushPendingGlobalFloatSaves();
            }
            catch (OperationCanceledException)
            {
                // Ignore rapid slider updates before the persistence flush delay elapses.
            }
        }

        /// <summary>
        /// Writes every pending key now and drops any scheduled deferred flush. It serves the
        /// delayed path as well as OnExit and OnDestroy. Iterating over a copied array keeps the
        /// Clear at the end separate from the enumeration.
        /// </summary>
        private void FlushPendingGlobalFloatSaves()
        {
            pendingGlobalFloatSaveCts?.Cancel();
            pendingGlobalFloatSaveCts?.Dispose();
            pendingGlobalFloatSaveCts = null;

            if (pendingGlobalFloatSaves.Count == 0)
            {
                return;
            }

            foreach (var pair in pendingGlobalFloatSaves.ToArray())
            {
                ES3Compat.SaveGlobal(pair.Key, pair.Value);
            }

            pendingGlobalFloatSaves.Clear();
        }
        /// <summary>
        /// Input hint sprites used for binding icons and for the placeholder shown while a rebind
        /// runs.
        /// </summary>
        private static InputHintData hintData => ConfigInitSingleton<InputHintData>.Current;

        /// <summary>
        /// Covers only the first action map and skips the action named "Pause". Saved overrides are
        /// loaded before the bindings are read, so effectivePath reflects them.
        /// </summary>
        private void InitRebindButtons()
        {
            foreach (var action in global::PersistentSingleton<POBInputManager>.Instance.InputSetting.actions.actionMaps[0].actions)
            {
                if (action.name == "Pause")
                {
                    continue;
                }

                SaveUtilities.LoadBindingOverrides(action);
                // Group membership is a substring test on the binding's group string, so a binding
                // whose groups list both Keyboard and Gamepad lands in both lists.
                var keyboardBindings = action.bindings.Where(b => b.groups.Contains("Keyboard")).ToList();
                var gamepadBindings = action.bindings.Where(b => b.groups.Contains("Gamepad")).ToList();
                // One button per keyboard binding, paired with the gamepad binding at the same
                // position, or with the first gamepad binding when there are fewer. An action with
                // no keyboard binding gets no button.
                for (int i = 0; i < keyboardBindings.Count; i++)
                {
                    var kbBinding = keyboardBindings[i];
                    var gpBinding = i < gamepadBindings.Count ? gamepadBindings[i] : gamepadBindings.FirstOrDefault();
                    var rebindButton = Instantiate(buttonPrefab, buttonsParent).GetComponentInChildren<RebindButton>();
                    rebindButtons[rebindButton.Button] = new RebindInfo(rebindButton, action, kbBinding, gpBinding);
                    rebindButton.Button.onClick.AddListener(() => StartRebindingProcess(rebindButton.Button));
                }
            }

            if (resetBindingsButton)
            {
                resetBindingsButton.onClick.AddListener(ResetCurrentControlSettings);
            }

            // The touch settings are built here, and HandleChangeControl then decides which set of
            // controls is visible for the current input mode.
            InitMobileTouchSettings();
            HandleChangeControl();
        }

        /// <summary>
        /// In touch mode the reset button restores the mobile layout defaults and refreshes the
        /// sliders. In every other mode it clears the binding overrides.
        /// </summary>
        private void ResetCurrentControlSettings()
        {
            if (InputPresentationResolver.Current == InputPresentationMode.Touch)
            {
                MobileLayoutServiceResolver.ResetToDefault();
                RefreshMobileTouchSettingsControls();
                return;
            }

            ResetAllBindings();
        }

        /// <summary>
        /// Clears and saves the overrides of every action in the first map, including "Pause". It
        /// then redraws the displays and notifies listeners of the binding change.
        /// </summary>
        private void ResetAllBindings()
        {
            foreach (var action in global::PersistentSingleton<POBInputManager>.Instance.InputSetting.actions
                         .actionMaps[0].actions)
            {
                action.RemoveAllBindingOverrides();
                SaveUtilities.SaveBindingOverrides(action);
            }

            HandleChangeControl();
            POBInputManager.NotifyBindingChanged();
        }

        /// <summary>
        /// Does nothing when the button is unknown or its binding is no longer on the action.
        /// Modifier combos with more than one part are never rebound here; UpdateBindingDisplay
        /// also disables their buttons.
        /// </summary>
        private void StartRebindingProcess(Button button)
        {
            if (!rebindButtons.TryGetValue(button, out var info))
            {
                return;
            }

            var action = info.Action;
            int bindingIndex = action.bindings.IndexOf(b => b.id == info.GetBinding().id);
            if (bindingIndex == -1)
            {
                return;
            }

            var comboBindings = GetComboBindings(info);
            if (comboBindings.Count > 1)
            {
                return;
            }

            // The old path is kept so that a binding that clashes with the new key can take it
            // over in SwapIfDuplicate.
            string originalBindingPath = action.bindings[bindingIndex].effectivePath;

            info.BindingText.sprite = hintData.DefaultHint;
            isRebinding = true;
            // The Input System refuses interactive rebinding on an enabled action, so the action
            // is disabled here and re-enabled in both completion paths.
            action.Disable();
            action.PerformInteractiveRebinding(bindingIndex).OnComplete(operation =>
                {
                    // On completion: swap any clashing binding, save, redraw the rebound button
                    // and the button of the swapped binding, then clean up and notify listeners.
                    var newBinding = action.bindings[bindingIndex];
                    var duplicateInfo = SwapIfDuplicate(newBinding, originalBindingPath);
                    SaveUtilities.SaveBindingOverrides(action);
                    UpdateBindingDisplay(info);
                    if (duplicateInfo.HasValue)
                    {
                        UpdateBindingDisplay(duplicateInfo.Value);
                    }

                    operation.Dispose();
                    action.Enable();
                    isRebinding = false;
                    POBInputManager.NotifyBindingChanged();
                })
                .OnCancel(operation =>
                {
                    // On cancel nothing is saved. The display is restored from the unchanged
                    // binding.
                    UpdateBindingDisplay(info);
                    operation.Dispose();
                    action.Enable();
                    isRebinding = false;
                }).Start();
        }

        /// <summary>
        /// Scans the bindings of each action behind a button, skipping the rebound binding itself.
        /// The first binding with the same effective path takes the original path, so the two keys
        /// swap: rebinding Jump from Space to J while Attack uses J leaves Attack on Space. Only
        /// the first clash is swapped. It returns the button info showing that binding, or null.
        /// </summary>
        private RebindInfo? SwapIfDuplicate(InputBinding newBinding, string originalPath)
        {
            string currentControlScheme = global::PersistentSingleton<POBInputManager>.Instance.InputSetting.currentControlScheme;
            foreach (var kvp in rebindButtons)
            {
                var info = kvp.Value;
                var action = info.Action;
                for (int i = 0; i < action.bindings.Count; i++)
                {
                    var binding = action.bindings[i];
                    if (binding.id == newBinding.id)
                    {
                        continue;
                    }

                    // 必须只与同一控制方案的绑定比较：跨键位（如 Move 的 WASD 按下
                    // <Keyboard>/w = <Gamepad>/leftStick up）会被误判成重复，互换路径
                    // 再 ApplyBindingOverride 会把整个动作输入池「1D axis」组合
                    if (!binding.groups.Contains(currentControlScheme))
                    {
                        // The scheme test is on the group string, so only bindings that list the
                        // current control scheme can clash.
                        continue;
                    }


                    if (binding.effectivePath == newBinding.effectivePath)
                    {
                        action.ApplyBindingOverride(i, new InputBinding { overridePath = originalPath });
                        SaveUtilities.SaveBindingOverrides(action);
                        foreach (var kvp2 in rebindButtons)
                        {
                            var info2 = kvp2.Value;
                            if (info2.GetBinding().id == binding.id)
                            {
                                return kvp2.Value;
                            }
                        }

                        return null;
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Does nothing during a rebind. Touch mode hides the rebind buttons and every input layout
        /// and shows the mobile controls. Otherwise only the layout keyed by the current control
        /// scheme is shown, and every rebind display is redrawn whenever a layout key matches.
        /// </summary>
        private void HandleChangeControl()
        {
            if (isRebinding)
            {
                return;
            }

            bool touchMode = InputPresentationResolver.Current == InputPresentationMode.Touch;
            SetRebindButtonsVisible(!touchMode);
            SetMobileTouchSettingsVisible(touchMode);

            if (touchMode)
            {
                foreach (var kvp in InputLayouts)
                {
                    kvp.Value.SetActive(false);
                }

                return;
            }

            foreach (var kvp in InputLayouts)
            {
                if (kvp.Key == global::PersistentSingleton<POBInputManager>.Instance.InputSetting.currentControlScheme)
                {
                    foreach (var info in rebindButtons.Values)
                    {
                        UpdateBindingDisplay(info);
                    }

                    kvp.Value.SetActive(true);
                }
                else
                {
                    kvp.Value.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Shows or hides every rebind button. Unity's null check skips buttons that have been
        /// destroyed.
        /// </summary>
        private void SetRebindButtonsVisible(bool visible)
        {
            foreach (var info in rebindButtons.Values)
            {
                if (info.Button)
                {
                    info.Button.gameObject.SetActive(visible);
                }
            }
        }
        /// <summary>
        /// Builds the mobile controls once; it returns if they already exist or buttonsParent is
        /// unset. The vertical layout stacks the sliders, five preset buttons and three toggles.
        /// The root starts inactive until HandleChangeControl shows it in touch mode.
        /// </summary>
        private void InitMobileTouchSettings()
        {
            if (mobileTouchSettingsRoot || !buttonsParent)
            {
                return;
            }

            mobileTouchSettingsRoot = new GameObject("MobileTouchSettings", typeof(RectTransform),
                typeof(VerticalLayoutGroup));
            mobileTouchSettingsRoot.transform.SetParent(buttonsParent, false);
            var layout = mobileTouchSettingsRoot.GetComponent<VerticalLayoutGroup>();
            layout.spacing = 8f;
            layout.childControlHeight = true;
            layout.childControlWidth = true;
            layout.childForceExpandHeight = false;
            layout.childForceExpandWidth = true;

            if (sliderPrefab)
            {
                mobileControlScaleSlider = Instantiate(sliderPrefab, mobileTouchSettingsRoot.transform);
                mobileControlScaleSlider.Init(MobileControlMinScale, MobileControlMaxScale, MobileDeadZoneMin);
                mobileControlScaleSlider.Slider.onValueChanged.AddListener(_ => SetMobileControlScale());

                mobileControlOpacitySlider = Instantiate(sliderPrefab, mobileTouchSettingsRoot.transform);
                mobileControlOpacitySlider.Init(MobileControlMinOpacity, 1f, MobileDeadZoneMin);
                mobileControlOpacitySlider.Slider.onValueChanged.AddListener(_ => SetMobileControlOpacity());

                mobileDeadZoneSlider = Instantiate(sliderPrefab, mobileTouchSettingsRoot.transform);
                mobileDeadZoneSlider.Init(MobileDeadZoneMin, MobileDeadZoneMax, 0.01f);
                mobileDeadZoneSlider.Slider.onValueChanged.AddListener(_ => SetMobileDeadZone());

                mobileIdleGhostSlider = Instantiate(sliderPrefab, mobileTouchSettingsRoot.transform);
                mobileIdleGhostSlider.Init(0f, MobileIdleGhostMax, MobileDeadZoneMin);
                mobileIdleGhostSlider.Slider.onValueChanged.AddListener(_ => SetMobileIdleGhost());
            }

            CreateMobileLayoutPresetButton(MobileLayoutPreset.Default);
            CreateMobileLayoutPresetButton(MobileLayoutPreset.Compact);
            CreateMobileLayoutPresetButton(MobileLayoutPreset.Large);
            CreateMobileLayoutPresetButton(MobileLayoutPreset.OneHandedRight);
            CreateMobileLayoutPresetButton(MobileLayoutPreset.OneHandedLeft);
            CreateHapticsToggle();
            CreateFloatingJoystickToggle();
            CreateReduceJuiceToggle();
            UpdateMobileTouchSettingsText();
            RefreshMobileTouchSettingsControls();
            mobileTouchSettingsRoot.SetActive(false);
        }

        /// <summary>
        /// The click handler captures this preset. The label is registered only when the copy has a
        /// TMP_Text, so UpdateMobileTouchSettingsText relabels only those.
        /// </summary>
        private void CreateMobileLayoutPresetButton(MobileLayoutPreset preset)
        {
            if (!buttonPrefab || !mobileTouchSettingsRoot)
            {
                return;
            }

            var buttonObject = Instantiate(buttonPrefab, mobileTouchSettingsRoot.transform);
            var button = buttonObject.GetComponentInChildren<Button>();
            if (button)
            {
                button.onClick.AddListener(() => SetMobileLayoutPreset(preset));
            }

            var text = buttonObject.GetComponentInChildren<TMP_Text>();
            if (text)
            {
                mobileLayoutPresetButtons[preset] = text;
            }
        }

        /// <summary>
        /// Creates the haptics toggle button. Its label is filled later by UpdateHapticsToggleText.
        /// </summary>
        private void CreateHapticsToggle()
        {
            if (!buttonPrefab || !mobileTouchSettingsRoot)
            {
                return;
            }

            var buttonObject = Instantiate(buttonPrefab, mobileTouchSettingsRoot.transform);
            var button = buttonObject.GetComponentInChildren<Button>();
            if (button)
            {
                button.onClick.AddListener(ToggleHaptics);
            }

            hapticsToggleText = buttonObject.GetComponentInChildren<TMP_Text>();
        }

        /// <summary>
        /// Flips the value currently stored by the layout service rather than a local copy, then
        /// refreshes the label.
        /// </summary>
        private void ToggleHaptics()
        {
            bool next = !MobileLayoutServiceResolver.GetSettings().HapticsEnabled;
            MobileLayoutServiceResolver.SetHaptics(next);
            UpdateHapticsToggleText();
        }

        /// <summary>
        /// Produces text like "label: value", using the fallback literals when the keys have no
        /// localization.
        /// </summary>
        private void UpdateHapticsToggleText()
        {
            if (!hapticsToggleText)
            {
                return;
            }

            bool enabled = MobileLayoutServiceResolver.GetSettings().HapticsEnabled;
            string label = GetLocalizedTextOrFallback("MobileHaptics", "振动反馈");
            string value = enabled
                ? GetLocalizedTextOrFallback("On", "开")
                : GetLocalizedTextOrFallback("Off", "关");
            hapticsToggleText.text = label + ": " + value;
        }

        private void CreateFloatingJoystickToggle()
        {
            if (!buttonPrefab || !mobileTouchSettingsRoot)
            {
                return;
            }

            var buttonObject = Instantiate(buttonPrefab, mobileTouchSettingsRoot.transform);
            var button = buttonObject.GetComponentInChildren<Button>();
            if (button)
            {
                button.onClick.AddListener(ToggleFloatingJoystick);
            }

            floatingToggleText = buttonObject.GetComponentInChildren<TMP_Text>();
        }

        /// <summary>
        /// Flips the service's floating-joystick flag and relabels the button.
        /// </summary>
        private void ToggleFloatingJoystick()
        {
            bool next = !MobileLayoutServiceResolver.GetJoystickFloating();
            MobileLayoutServiceResolver.SetJoystickFloating(next);
            UpdateFloatingJoystickToggleText();
        }

        private void UpdateFloatingJoystickToggleText()
        {
            if (!floatingToggleText)
            {
                return;
            }

            bool enabled = MobileLayoutServiceResolver.GetJoystickFloating();
            string label = GetLocalizedTextOrFallback("MobileFloatingJoystick", "浮动摇杆");
            string value = enabled
                ? GetLocalizedTextOrFallback("On", "开")
                : GetLocalizedTextOrFallback("Off", "关");
            floatingToggleText.text = label + ": " + value;
        }

        private void CreateReduceJuiceToggle()
        {
            if (!buttonPrefab || !mobileTouchSettingsRoot)
            {
                return;
            }

            var buttonObject = Instantiate(buttonPrefab, mobileTouchSettingsRoot.transform);
            var button = buttonObject.GetComponentInChildren<Button>();
            if (button)
            {
                button.onClick.AddListener(ToggleReduceJuice);
            }

            reduceJuiceToggleText = buttonObject.GetComponentInChildren<TMP_Text>();
        }

        /// <summary>
        /// Flips the service's reduce-juice flag and relabels the button.
        /// </summary>
        private void ToggleReduceJuice()
        {
            bool next = !MobileLayoutServiceResolver.GetReduceJuice();
            MobileLayoutServiceResolver.SetReduceJuice(next);
            UpdateReduceJuiceToggleText();
        }

        private void UpdateReduceJuiceToggleText()
        {
            if (!reduceJuiceToggleText)
            {
                return;
            }

            bool enabled = MobileLayoutServiceResolver.GetReduceJuice();
            string label = GetLocalizedTextOrFallback("MobileReduceJuice", "减弱特效");
            string value = enabled
                ? GetLocalizedTextOrFallback("On", "开")
                : GetLocalizedTextOrFallback("Off", "关");
            reduceJuiceToggleText.text = label + ": " + value;
        }

        /// <summary>
        /// Pulls the current values from the layout service whenever the controls become visible,
        /// so the sliders match changes made elsewhere.
        /// </summary>
        private void SetMobileTouchSettingsVisible(bool visible)
        {
            if (!mobileTouchSettingsRoot)
            {
                return;
            }

            mobileTouchSettingsRoot.SetActive(visible);
            if (visible)
            {
                RefreshMobileTouchSettingsControls();
            }
        }

        /// <summary>
        /// Reads Slider.value, already in the slider's Init range of 0.75 to 1.2, not a normalized
        /// ratio.
        /// </summary>
        private void SetMobileControlScale()
        {
            if (!mobileControlScaleSlider)
            {
                return;
            }

            MobileLayoutServiceResolver.ApplyControlScale(mobileControlScaleSlider.Slider.value);
        }

        private void SetMobileControlOpacity()
        {
            if (!mobileControlOpacitySlider)
            {
                return;
            }

            MobileLayoutServiceResolver.ApplyControlOpacity(mobileControlOpacitySlider.Slider.value);
        }

        private void SetMobileDeadZone()
        {
            if (!mobileDeadZoneSlider)
            {
                return;
            }

            MobileLayoutServiceResolver.SetJoystickDeadZone(mobileDeadZoneSlider.Slider.value);
        }

        private void SetMobileIdleGhost()
        {
            if (!mobileIdleGhostSlider)
            {
                return;
            }

            MobileLayoutServiceResolver.SetHomeGhostAlpha(mobileIdleGhostSlider.Slider.value);
        }

        /// <summary>
        /// Applying a preset changes several stored values at once, so every slider is refreshed
        /// from the service afterwards.
        /// </summary>
        private void SetMobileLayoutPreset(MobileLayoutPreset preset)
        {
            MobileLayoutServiceResolver.ApplyPreset(preset);
            RefreshMobileTouchSettingsControls();
        }

        /// <summary>
        /// Converts stored values into slider ratios with clamping InverseLerp. For example, an
        /// opacity of 0.675 within 0.35..1 gives 0.5, and a dead zone below 0.05 shows as 0.
        /// </summary>
        private void RefreshMobileTouchSettingsControls()
        {
            MobileLayoutSettingsSnapshot settings = MobileLayoutServiceResolver.GetSettings();
            if (mobileControlScaleSlider)
            {
                float scaleRatio = Mathf.InverseLerp(MobileControlMinScale, MobileControlMaxScale, settings.ControlScale);
                mobileControlScaleSlider.UpdateValue(scaleRatio);
            }

            if (mobileControlOpacitySlider)
            {
                float opacityRatio = Mathf.InverseLerp(MobileControlMinOpacity, 1f, settings.ControlOpacity);
                mobileControlOpacitySlider.UpdateValue(opacityRatio);
            }

            if (mobileDeadZoneSlider)
            {
                float deadZoneRatio = Mathf.InverseLerp(MobileDeadZoneMin, MobileDeadZoneMax,
                    settings.JoystickDeadZone);
                mobileDeadZoneSlider.UpdateValue(deadZoneRatio);
            }

            if (mobileIdleGhostSlider)
            {
                float ghostRatio = Mathf.InverseLerp(0f, MobileIdleGhostMax, settings.HomeGhostAlpha);
                mobileIdleGhostSlider.UpdateValue(ghostRatio);
            }
        }

        /// <summary>
        /// Titles every mobile slider, preset button and toggle, each falling back to a built-in
        /// literal.
        /// </summary>
        private void UpdateMobileTouchSettingsText()
        {
            mobileControlScaleSlider?.UpdateTitle(
                GetLocalizedTextOrFallback("MobileControlsScale", "触控大小"));
            mobileControlOpacitySlider?.UpdateTitle(
                GetLocalizedTextOrFallback("MobileControlsOpacity", "触控透明度"));
            mobileDeadZoneSlider?.UpdateTitle(
                GetLocalizedTextOrFallback("MobileJoystickDeadZone", "摇杆死区"));
            mobileIdleGhostSlider?.UpdateTitle(
                GetLocalizedTextOrFallback("MobileIdleGhostAlpha", "摇杆待机透明度"));

            foreach (var pair in mobileLayoutPresetButtons)
            {
                pair.Value.text = GetMobileLayoutPresetText(pair.Key);
            }

            UpdateHapticsToggleText();
            UpdateFloatingJoystickToggleText();
            UpdateReduceJuiceToggleText();
        }

        /// <summary>
        /// Default and any value not listed below both use the default layout label.
        /// </summary>
        private string GetMobileLayoutPresetText(MobileLayoutPreset preset)
        {
            switch (preset)
            {
                case MobileLayoutPreset.Compact:
                    return GetLocalizedTextOrFallback("MobileLayoutCompact", "紧凑布局");
                case MobileLayoutPreset.Large:
                    return GetLocalizedTextOrFallback("MobileLayoutLarge", "大按钮布局");
                case MobileLayoutPreset.OneHandedRight:
                    return GetLocalizedTextOrFallback("MobileLayoutOneHandedRight", "主操作手：右");
                case MobileLayoutPreset.OneHandedLeft:
                    return GetLocalizedTextOrFallback("MobileLayoutOneHandedLeft", "主操作手：左");
                default:
                    return GetLocalizedTextOrFallback("MobileLayoutDefault", "默认布局");
            }
        }

        /// <summary>
        /// A null or empty lookup result falls back to the given literal.
        /// </summary>
        private string GetLocalizedTextOrFallback(string key, string fallback)
        {
            string localized = textConfig.UIContent.GetText(key);
            return string.IsNullOrEmpty(localized) ? fallback : localized;
        }

        /// <summary>
        /// Removes old combo icons from the last child down, using immediate destruction so they
        /// are gone before new ones are added. No binding shows the default hint. One binding shows
        /// its icon. Several hide the single sprite, disable the button and add one icon per part.
        /// </summary>
        private void UpdateBindingDisplay(RebindInfo info)
        {
            var comboBindings = GetComboBindings(info);
            if (info.ComboContainer)
            {
                for (int i = info.ComboContainer.childCount - 1; i >= 0; i--)
                {
                    DestroyImmediate(info.ComboContainer.GetChild(i).gameObject);
                }

                info.ComboContainer.gameObject.SetActive(false);
            }

            info.BindingText.enabled = true;

            if (comboBindings.Count == 0)
            {
                info.BindingText.sprite = hintData.DefaultHint;
                info.Button.interactable = true;
            }
            else if (comboBindings.Count == 1)
            {
                info.BindingText.sprite = hintData.GetHintImage(StringUtilities.GetBindingName(comboBindings[0].effectivePath));
                info.BindingText.preserveAspect = true;
                info.Button.interactable = true;
            }
            else
            {
                info.BindingText.enabled = false;
                info.Button.interactable = false;
                if (info.ComboContainer)
                {
                    info.ComboContainer.gameObject.SetActive(true);
                    foreach (var binding in comboBindings)
                    {
                        var sprite = hintData.GetHintImage(StringUtilities.GetBindingName(binding.effectivePath));
                        CreateIcon(info.ComboContainer, sprite);
                    }
                }
            }
        }

        /// <summary>
        /// Non-composite bindings return themselves when they have a path. For a composite part,
        /// the loop walks back to the parent and returns nothing if index 0 is reached without one.
        /// Only "OneModifier" and "TwoModifiers" parents gather every following part that belongs
        /// to the current scheme, so a keyboard Ctrl+S returns two bindings. Other composites
        /// return just the selected part.
        /// </summary>
        private List<InputBinding> GetComboBindings(RebindInfo info)
        {
            var list = new List<InputBinding>();
            string controlSheme = global::PersistentSingleton<POBInputManager>.Instance.InputSetting.currentControlScheme;
            var action = info.Action;
            var currentGuid = info.GetBinding().id;
            int bindingIndex = -1;
            for (int i = 0; i < action.bindings.Count; i++)
            {
                if (action.bindings[i].id == currentGuid)
                {
                    bindingIndex = i;
                    break;
                }
            }

            if (bindingIndex == -1)
            {
                return list;
            }

            var selectedBinding = action.bindings[bindingIndex];
            if (!selectedBinding.isPartOfComposite)
            {
                if (!string.IsNullOrEmpty(selectedBinding.effectivePath))
                {
                    list.Add(selectedBinding);
                }

                return list;
            }

            int parentIndex = bindingIndex;
            while (parentIndex > 0 && !action.bindings[parentIndex].isComposite)
            {
                parentIndex--;
            }

            if (!action.bindings[parentIndex].isComposite)
            {
                return list;
            }

            var parentBinding = action.bindings[parentIndex];
            if (parentBinding.path != "OneModifier" && parentBinding.path != "TwoModifiers")
            {
                list.Add(selectedBinding);
                return list;
            }

            for (int i = parentIndex + 1; i < action.bindings.Count && action.bindings[i].isPartOfComposite; i++)
            {
                var b = action.bindings[i];
                bool match = b.groups.Contains(controlSheme) ||
                             b.path.Contains("<" + controlSheme + ">");
                if (match)
                {
                    list.Add(b);
                }
            }

            return list;
        }

        /// <summary>
        /// Adds a 50 by 50 icon, tinted black with its aspect preserved, under the combo container.
        /// </summary>
        private void CreateIcon(Transform parent, Sprite sprite)
        {
            var iconObject = new GameObject("ComboIcon", typeof(RectTransform), typeof(Image));
            iconObject.transform.SetParent(parent, false);
            var image = iconObject.GetComponent<Image>();
            image.sprite = sprite;
            image.color = Color.black;
            image.preserveAspect = true;
            var rt = iconObject.GetComponent<RectTransform>();
            rt.sizeDelta = new Vector2(50f, 50f);
        }

        /// <summary>
        /// Keyed by control scheme name. HandleChangeControl shows only the entry whose key equals
        /// the current scheme and hides every entry in touch mode.
        /// </summary>
        public Dictionary<string, GameObject> InputLayouts = new Dictionary<string, GameObject>();
    }
}
