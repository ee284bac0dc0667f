/*
 * Drives the pre-run menu where the player picks a game mode, a base difficulty, stackable
 * selection difficulties and a seed, and then starts the chosen run. Difficulty progress and the
 * current choice live in static fields that are loaded per save slot, so they outlive the panel
 * and are shared with run code through public and internal static members. AddDifficulty and
 * RemoveDifficulty push the chosen difficulty data onto the player's core through ability events,
 * record what was sent so it can be taken back, and follow the core's Enable and Disable events.
 * Instance methods build buttons once in OnInitAsync, refresh them in OnEnter and save the choice
 * in OnExit.
 */
using Cysharp.Threading.Tasks;
using System;
using System.Collections.Generic;
using System.Linq;
using DALROVO.CoreSystem;
using DALROVO;
using DALROVO.Item;
using DALROVO.POBUtilities;
using Sirenix.OdinInspector;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using TALVOLIX;

namespace DALROVO
{
    /// <summary>
    /// Instance members drive the panel UI, while the static members hold difficulty state and the
    /// player-core subscription, so run-start helpers such as TryStartBasicRun and
    /// TryStartBlueprintEndless work without a panel instance.
    /// </summary>
    public class DifficultyPanel : BasePanel
    {
        /// <summary>
        /// Guards EnsureRuntimeHooksInitialized so the slot switch and slot delete handlers are
        /// registered once. ResetRuntimeState clears it again, so the next BeforeSceneLoad call
        /// registers them afresh.
        /// </summary>
        private static bool runtimeHooksInitialized;

        /// <summary>
        /// Template that is cloned for the mode buttons, the weekly track buttons and the default
        /// difficulty buttons. OnInitAsync hides it only after all of those clones exist.
        /// </summary>
        [SerializeField]
        private GameObject defaultButton;
        [SerializeField]
        private Transform defaultContainer;
        [SerializeField]
        private GameObject selectionObj;
        [SerializeField] GameObject modeSelectionObj;
        [SerializeField] GameObject selectionDifficultyObj;
        [SerializeField]
        private TextMeshProUGUI lockText;
        /// <summary>
        /// Template cloned once per selection difficulty config in Generate. It is hidden after
        /// initialisation, and Generate activates each clone explicitly.
        /// </summary>
        [SerializeField] DifficultyUIElement difficultyUI;
        /// <summary>
        /// The badge colour, sprite, anchor, offset and size below are used only when
        /// GenerateDefault builds the cleared badge on each default difficulty button. No badge is
        /// built when clearedBadgeSprite is unset.
        /// </summary>
        [SerializeField] private Color badgeColor = Color.white;
        [SerializeField]
        Sprite clearedBadgeSprite;
        /// <summary>
        /// Used as both the anchor and the pivot of the badge. With (0,1) and the offset (5,-5),
        /// the badge's top-left corner sits 5 units right of and 5 units below the button's
        /// top-left corner.
        /// </summary>
        [SerializeField] Vector2 badgeAnchor = new Vector2(0, 1);
        [SerializeField] Vector2 badgeOffset = new Vector2(5, -5);
        [SerializeField] Vector2 badgeSize = new Vector2(24, 24);
        [SerializeField]
        Transform container;
        /// <summary>
        /// Shows LocalizationUtilities.GetDifficultyInfo. It is rewritten after each recalculation
        /// or interaction refresh and is hidden in the new endless mode.
        /// </summary>
        [SerializeField] TextMeshProUGUI difficultyAmountText;

        [SerializeField] Button resetButton;
        [SerializeField] Button selectAllButton;

        [SerializeField] Button startButton;
        [SerializeField] TMP_InputField seedInputField;

        [SerializeField] Button randomSeedButton;
        [SerializeField] Transform modeButtonContainer;
        [SerializeField] RoomConfig tutorialRoomConfig;
        /// <summary>
        /// Its keys decide which modes may get a button in GenerateModes. Its values are the
        /// content roots that SwitchMode hides all together and then shows one at a time.
        /// </summary>
        [SerializeField] Dictionary<ModeType, GameObject> modeContentMap = new Dictionary<ModeType, GameObject>();
        [SerializeField] private GameObject lockLayout;
        [SerializeField] private TextMeshProUGUI lockInfo;
        /// <summary>
        /// Shown only by SwitchMode when an endless save exists. It is hidden again at the start of
        /// each SwitchMode call.
        /// </summary>
        [SerializeField] Button abandonEndlessButton;
        [SerializeField] TextMeshProUGUI weeklyRulesText;
        [SerializeField] TextMeshProUGUI weeklyCountdownText;
        [SerializeField] TextMeshProUGUI weeklySeedText;
        /// <summary>
        /// One button per weekly track enum value, filled by GenerateWeeklyTrackSelector. The
        /// buttons' click listeners are removed in OnDestroy.
        /// </summary>
        private readonly Dictionary<DALROVO.Managers.WeeklyChallengeTrackType, Button> weeklyTrackButtons = new Dictionary<DALROVO.Managers.WeeklyChallengeTrackType, Button>();
        /// <summary>
        /// Starts at int.MinValue because RefreshWeeklyChallengeInfo clamps the countdown to zero
        /// or above, so the first comparison always differs and the text is written.
        /// </summary>
        private int lastWeeklyCountdownSeconds = int.MinValue;
        /// <summary>
        /// Holds, for each default difficulty that has configured data, the button, its label and
        /// the cleared badge. The badge is null when no badge sprite is set.
        /// </summary>
        private readonly Dictionary<DifficultyType, (Button, TextMeshProUGUI, Image)> defaultInfos = new Dictionary<DifficultyType, (Button, TextMeshProUGUI, Image)>();
        /// <summary>
        /// The selector part may be null when the cloned button has no POBButtonSelector child;
        /// then that mode shows no description on select.
        /// </summary>
        private readonly Dictionary<ModeType, (Button, POBButtonSelector)> modeInfos = new Dictionary<ModeType, (Button, POBButtonSelector)>();
        private ModeType currentMode;
        private DALROVO.Managers.WeeklyChallengeTrackType selectedWeeklyTrack;
        private GameObject weeklyTrackSelector;
        private GameObject weeklyTrackSelectionObj;
        /// <summary>
        /// The base positions of the weekly content and the lock layout are captured on the first
        /// SetWeeklyTrackColumnVisible call. Each later shift is applied to these bases, so
        /// repeated calls never accumulate the offset.
        /// </summary>
        private Vector2 weeklyLayoutBaseAnchoredPosition;
        private Vector2 weeklyLockLayoutBaseAnchoredPosition;
        private bool weeklyLayoutPositionCached;
        private bool weeklyLockLayoutPositionCached;
        /// <summary>
        /// Static registry of live selection difficulty UI elements, keyed by config. Because it
        /// outlives the panel, entries can point at destroyed Unity objects, so
        /// PruneDestroyedUiElements runs before most enumerations.
        /// </summary>
        static readonly Dictionary<DALROVO.Item.DifficultyConfig, DifficultyUIElement> uiElements = new Dictionary<DALROVO.Item.DifficultyConfig, DifficultyUIElement>();
        /// <summary>
        /// Scratch list reused by PruneDestroyedUiElements, because entries cannot be removed from
        /// uiElements while it is being enumerated.
        /// </summary>
        static readonly List<DALROVO.Item.DifficultyConfig> destroyedUiElementKeys = new List<DALROVO.Item.DifficultyConfig>();
        /// <summary>
        /// Maps a selection difficulty config name to its chosen stack count, where 0 means not
        /// taken. Reloads and restores replace the dictionary, while HandleChange mutates it in
        /// place.
        /// </summary>
        public static Dictionary<string, int> CurrentDifficultyInfo { get; private set; } = new Dictionary<string, int>();
        public static DifficultyType CurrentDifficultyType;
        public static DifficultyType HighestFinishedDifficulty;
        /// <summary>
        /// The four progress collections below are per save slot. ReloadDifficultyData and
        /// OnSlotDeleted replace them when the slot changes.
        /// </summary>
        public static HashSet<DifficultyType> ClearedDifficulties = new();
        public static Dictionary<string, HashSet<int>> ClearedSelectionDifficulties = new();
        public static HashSet<WeaponSeries> ClearedWeaponSeries = new();
        /// <summary>
        /// The player core whose Enable and Disable events are currently bound to AddDifficulty and
        /// RemoveDifficulty. SubscribeAndApply moves the binding when a different core appears.
        /// </summary>
        static DALROVO.CoreSystem.Core _subscribedCore = null;
        /// <summary>
        /// Set once difficulty data has been pushed onto the core. AddDifficulty returns early
        /// while it is true, so each removal path must clear it before a re-apply can take effect.
        /// </summary>
        static bool _difficultyApplied = false;
        /// <summary>
        /// Records every data asset sent through AddAbilityEvent, so RemoveAppliedDifficultyData
        /// can send a matching RemoveAbilityEvent for exactly those assets.
        /// </summary>
        static readonly List<POBItemDataSO> _appliedDifficultyData = new List<POBItemDataSO>();
        /// <summary>
        /// Per-axis magnitude that the summed stick and d-pad input must exceed before navigation
        /// leaves the focused seed field.
        /// </summary>
        const float SeedInputNavigationThreshold = 0.5f;
        const float WeeklyLayoutTrackOffsetX = 250f;
        /// <summary>
        /// Edge latch so that a held stick moves focus once. It is released when the input falls
        /// back under the threshold or the field loses focus.
        /// </summary>
        bool seedInputNavigationHeld;
        const float WeeklyRefreshInterval = 1f;
        /// <summary>
        /// Starts at zero, so the first Update in weekly mode refreshes the weekly texts at once;
        /// after that it counts down in unscaled time.
        /// </summary>
        float _weeklyRefreshTimer;

        public DifficultyPanel()
        {
        }

        /// <summary>
        /// Registering the slot hooks here means they exist as soon as the type is first touched,
        /// even before any panel is initialised.
        /// </summary>
        static DifficultyPanel()
        {
            EnsureRuntimeHooksInitialized();
        }

        /// <summary>
        /// SubsystemRegistration runs at the start of play mode before BeforeSceneLoad. This
        /// detaches every static handler and clears the applied-data tracking and the UI registry,
        /// so state left from a previous play session cannot leak in. The progress collections are
        /// not cleared here, but setting loadedSlotIndex to -1 forces the next
        /// EnsureDifficultyDataForCurrentSlot call to reload them.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetRuntimeState()
        {
            BaseEvent<SlotSwitchedEvent, int>.Unregister(OnSlotSwitched);
            BaseEvent<SlotDeletedEvent, int>.Unregister(OnSlotDeleted);
            DALROVO.CoreSystem.Core.OnCoreEnable -= OnAnyCoreEnable;
            if (_subscribedCore != null)
            {
                _subscribedCore.Enable -= AddDifficulty;
                _subscribedCore.Disable -= RemoveDifficulty;
                _subscribedCore = null;
            }

            _appliedDifficultyData.Clear();
            _difficultyApplied = false;
            ClearSelectionUiElements();
            loadedSlotIndex = -1;
            runtimeHooksInitialized = false;
        }

        /// <summary>
        /// Runs before the first scene loads and again from OnInitAsync. Removing the OnCoreEnable
        /// handler first keeps at most one subscription. If a player core already exists it is
        /// bound at once; otherwise the code waits for the first player core to enable.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        public static void EnsureRuntimeReadyForPlayer()
        {
            EnsureRuntimeHooksInitialized();
            DALROVO.CoreSystem.Core.OnCoreEnable -= OnAnyCoreEnable;

            if (TryGetPlayerCore(out var core))
            {
                SubscribeAndApply(core);
                return;
            }

            DALROVO.CoreSystem.Core.OnCoreEnable += OnAnyCoreEnable;
        }

        /// <summary>
        /// Unregistering before registering keeps exactly one registration per handler, even if the
        /// flag was reset while the handlers were still attached.
        /// </summary>
        static void EnsureRuntimeHooksInitialized()
        {
            if (runtimeHooksInitialized)
            {
                return;
            }

            BaseEvent<SlotSwitchedEvent, int>.Unregister(OnSlotSwitched);
            BaseEvent<SlotSwitchedEvent, int>.Register(OnSlotSwitched);
            BaseEvent<SlotDeletedEvent, int>.Unregister(OnSlotDeleted);
            BaseEvent<SlotDeletedEvent, int>.Register(OnSlotDeleted);
            runtimeHooksInitialized = true;
        }

        /// <summary>
        /// Acts only for a real deletion of the active slot, not for a dry run and not for another
        /// slot. It resets the progress statics to empty defaults and marks no slot as loaded.
        /// Ability data already applied to the core is left alone here.
        /// </summary>
        static void OnSlotDeleted(int deletedSlotIndex)
        {
            if (SaveUtilities.SlotSwitchDryRun || deletedSlotIndex != SaveUtilities.CurrentSlotIndex)
            {
                return;
            }

            HighestFinishedDifficulty = DifficultyType.Normal;
            CurrentDifficultyInfo = new Dictionary<string, int>();
            ClearedDifficulties = new HashSet<DifficultyType>();
            ClearedSelectionDifficulties = new Dictionary<string, HashSet<int>>();
            ClearedWeaponSeries = new HashSet<WeaponSeries>();
            CurrentDifficultyAmount = 0;
            loadedSlotIndex = -1;
        }

        /// <summary>
        /// Takes the old slot's difficulty off the live core while the old applied-data list still
        /// describes it, reloads the new slot's state, then applies that state again. The clearing
        /// in between also covers the case with no player core, so the next AddDifficulty is not
        /// skipped.
        /// </summary>
        static void OnSlotSwitched(int newSlotIndex)
        {
            if (SaveUtilities.SlotSwitchDryRun)
            {
                return;
            }

            bool hadPlayerCore = TryGetPlayerCore(out var core);
            if (hadPlayerCore)
            {
                RemoveDifficulty();
            }

            _appliedDifficultyData.Clear();
            _difficultyApplied = false;
            ReloadDifficultyData();

            if (hadPlayerCore)
            {
                AddDifficulty();
            }
        }

        /// <summary>
        /// Each access reads the current config instance, so later property reads see a replaced
        /// config.
        /// </summary>
        static DifficultySettingsConfig difConfig => ConfigInitSingleton<DifficultySettingsConfig>.Current;
        static Dictionary<string, DALROVO.Item.DifficultyConfig> configs => difConfig.DifficultyData;
        static Dictionary<DifficultyType, DALROVO.Item.DifficultyDataSO> defaultConfigs => difConfig.DefaultDifficultyData;
        public static int CurrentDifficultyAmount { get; private set; }
        /// <summary>
        /// Evaluated on every read, so it changes as soon as HighestFinishedDifficulty or
        /// ClearedDifficulties changes.
        /// </summary>
        public static bool ActiveSelectionDif => HasUnlockedSelectionDifficulty();
        /// <summary>
        /// Concatenates the current difficulty name with KeyBase; for example DifficultyType.Normal
        /// gives "NormalSpeedRun".
        /// </summary>
        public static string CurrentSpeedRunKey => $"{CurrentDifficultyType.ToString() + KeyBase}";
        public static string KeyBase => "SpeedRun";

        /// <summary>
        /// True only while the weekly manager's current track is Tower and the scene is a
        /// tower room outside any run (run mode None), as the weekly start enters the lobby.
        /// </summary>
        internal static bool IsWeeklyTowerLobby =>
            POBSceneManager.CurrentRunMode == GameRunMode.None &&
            POBSceneManager.CurrentRoomType == RoomType.RoomTower &&
            MonoSingleton<DALROVO.Managers.WeeklyChallengeManager>.Instance?.CurrentTrack ==
            DALROVO.Managers.WeeklyChallengeTrackType.Tower;

        /// <summary>
        /// False in tutorial, training, weekly and new-system endless runs and in the weekly tower
        /// lobby. It gates OnExit saving, the swapping of default data on the live core, the
        /// counting of the selection amount, and whether SetDefaultDifObj may change
        /// CurrentDifficultyType.
        /// </summary>
        internal static bool CanApplySelectionDifficulty =>
            POBSceneManager.CurrentRunMode != GameRunMode.Tutorial &&
            POBSceneManager.CurrentRunMode != GameRunMode.Training &&
            POBSceneManager.CurrentRunMode != GameRunMode.WeeklyChallenge &&
            !(EndlessSystemSwitch.UseNewSystem && POBSceneManager.CurrentRunMode == GameRunMode.Endless) &&
            !IsWeeklyTowerLobby;

        /// <summary>
        /// Uses Unity's object truth test on the player, so a destroyed player singleton yields a
        /// null core and a false result.
        /// </summary>
        static bool TryGetPlayerCore(out DALROVO.CoreSystem.Core core)
        {
            var player = PersistentSingleton<Player>.Instance;
            core = player ? player.Core : null;
            return core != null;
        }

        /// <summary>
        /// Relies on DifficultyType ordering: selection difficulty unlocks once the highest
        /// finished difficulty is PureBlood1 or later, or once PureBlood5 is in the cleared set.
        /// </summary>
        static bool HasUnlockedSelectionDifficulty()
        {
            return HighestFinishedDifficulty >= DifficultyType.PureBlood1 ||
                   ClearedDifficulties.Contains(DifficultyType.PureBlood5);
        }

        /// <summary>
        /// When the core is already bound, this only applies the difficulty if nothing is applied
        /// and the core is active. Otherwise it moves the Enable and Disable handlers from the
        /// previous core to this one. It applies at once when the core is already active, because
        /// that core's Enable event has already passed.
        /// </summary>
        static void SubscribeAndApply(DALROVO.CoreSystem.Core core)
        {
            if (_subscribedCore == core)
            {
                if (!_difficultyApplied && core.gameObject.activeInHierarchy)
                {
                    AddDifficulty();
                }

                return;
            }

            if (_subscribedCore != null)
            {
                _subscribedCore.Enable -= AddDifficulty;
                _subscribedCore.Disable -= RemoveDifficulty;
            }

            _subscribedCore = core;
            core.Enable += AddDifficulty;
            core.Disable += RemoveDifficulty;

            if (!_difficultyApplied && core.gameObject.activeInHierarchy)
            {
                AddDifficulty();
            }
        }

        /// <summary>
        /// Ignores cores without a Player above them in the hierarchy. It detaches itself on the
        /// first match, so the binding happens only once.
        /// </summary>
        static void OnAnyCoreEnable(DALROVO.CoreSystem.Core core)
        {
            if (core.GetComponentInParent<Player>() == null)
            {
                return;
            }

            DALROVO.CoreSystem.Core.OnCoreEnable -= OnAnyCoreEnable;
            SubscribeAndApply(core);
        }

        /// <summary>
        /// Order matters. The weekly selector clone is made before the modes, because SwitchMode in
        /// GenerateModes toggles it. The default buttons are built after Generate, and
        /// GenerateDefault reloads the slot data first. The templates are hidden last, because the
        /// mode and default difficulty clones never activate themselves and would start hidden if
        /// cloned from a hidden template.
        /// </summary>
        protected override async UniTask OnInitAsync()
        {
            GetComponent<PlatformUiVariantController>()?.ApplyCurrent();
            GenerateWeeklyTrackSelector();
            GenerateModes();
            Generate();
            GenerateDefault();
            RecalculateTotalDifficulty();
            defaultButton.gameObject.SetActive(false);
            difficultyUI.gameObject.SetActive(false);
            ConsoleCode.OnUnlockAllDifficulty += HandleUnlockDifficulty;
            BaseEvent<RunCompletionEvent>.Register(HandleFinishGame);
            EnsureRuntimeReadyForPlayer();
            await base.OnInitAsync();
        }

        /// <summary>
        /// Undoes the init-time subscriptions plus any OnEnter listeners that are still attached if
        /// the panel is destroyed without exiting.
        /// </summary>
        protected override void OnDestroy()
        {
            base.OnDestroy();
            ConsoleCode.OnUnlockAllDifficulty -= HandleUnlockDifficulty;
            BaseEvent<RunCompletionEvent>.Unregister(HandleFinishGame);
            if (seedInputField)
            {
                seedInputField.onSubmit.RemoveListener(HandleSeedInputSubmit);
            }
            POBInputManager.OnTryConsumeUICancel -= TryConsumeSeedInputCancel;
            foreach (var b in weeklyTrackButtons.Values)
            {
                b.onClick.RemoveAllListeners();
            }
        }

        /// <summary>
        /// A Basic run mode always reloads from the save; other modes reload only when the slot
        /// changed. RefreshUIIfNeeded runs before the label loop so that each label's colour
        /// follows the interactable state it has just set. Listeners added here are removed in
        /// OnExit, and that pairing prevents duplicate handlers on the next entry.
        /// </summary>
        public override void OnEnter()
        {
            if (POBSceneManager.CurrentRunMode == GameRunMode.Basic)
            {
                ReloadDifficultyData();
            }
            else
            {
                EnsureDifficultyDataForCurrentSlot();
            }
            RefreshUIIfNeeded();

            SwitchMode(currentMode);
            AfterModeSwitch();
            base.OnEnter();

            foreach (var pair in defaultInfos)
            {
                pair.Value.Item2.text = textConfig.DifficultyName.GetText(pair.Key.ToString(),
                    pair.Value.Item1.interactable ? textConfig.DesColor : textConfig.IconLockColor);
                if (pair.Value.Item3)
                {
                    pair.Value.Item3.gameObject.SetActive(ClearedDifficulties.Contains(pair.Key));
                }
            }

            foreach (var pair in modeInfos)
            {
                pair.Value.Item1.GetComponentInChildren<TextMeshProUGUI>().text =
                    textConfig.DifficultyName.GetText(pair.Key.ToString());
            }

            RecalculateTotalDifficulty();
            RefreshSelectionInteractionState();
            // A fresh random seed replaces the field's text on every entry, so a seed typed
            // earlier does not carry over.
            HandleRandomSeed();
            DifficultyUIElement.OnDifficultyChanged += HandleChange;
            resetButton.onClick.AddListener(ResetSelection);
            selectAllButton.onClick.AddListener(SelectAllSelection);
            startButton.onClick.AddListener(StartGame);
            randomSeedButton.onClick.AddListener(HandleRandomSeed);
            if (seedInputField)
            {
                seedInputField.onSubmit.AddListener(HandleSeedInputSubmit);
                POBInputManager.OnTryConsumeUICancel += TryConsumeSeedInputCancel;
            }
            var seedSelector = GetRandomSeedSelector();
            if (seedSelector)
            {
                seedSelector.OnSelected += HandleSeedHelp;
                seedSelector.OnDeselected += HideSeedHelp;
            }
            if (abandonEndlessButton)
            {
                abandonEndlessButton.onClick.AddListener(AbandonEndlessSave);
            }
        }

        /// <summary>
        /// Saving is skipped whenever selection difficulty cannot apply. The default difficulty is
        /// written unless both the selected mode and the current run mode are weekly.
        /// </summary>
        public override void OnExit()
        {
            base.OnExit();
            if (CanApplySelectionDifficulty)
            {
                SaveDifficulty(ShouldPersistDefaultDifficultyOnExit(currentMode, POBSceneManager.CurrentRunMode));
            }
            DifficultyUIElement.OnDifficultyChanged -= HandleChange;
            resetButton.onClick.RemoveListener(ResetSelection);
            selectAllButton.onClick.RemoveListener(SelectAllSelection);
            startButton.onClick.RemoveListener(StartGame);
            randomSeedButton.onClick.RemoveListener(HandleRandomSeed);
            if (seedInputField)
            {
                seedInputField.onSubmit.RemoveListener(HandleSeedInputSubmit);
            }
            POBInputManager.OnTryConsumeUICancel -= TryConsumeSeedInputCancel;
            var seedSelector = GetRandomSeedSelector();
            if (seedSelector)
            {
                seedSelector.OnSelected -= HandleSeedHelp;
                seedSelector.OnDeselected -= HideSeedHelp;
            }
            if (abandonEndlessButton)
            {
                abandonEndlessButton.onClick.RemoveListener(AbandonEndlessSave);
            }
        }

        /// <summary>
        /// Ignores null arguments. A data asset can be recorded more than once if it is added
        /// twice, since the record is a list.
        /// </summary>
        static void AddAppliedDifficultyData(DALROVO.CoreSystem.Core core, POBItemDataSO data)
        {
            if (core == null || data == null)
            {
                return;
            }

            AddAbilityEvent.Trigger(core, data);
            _appliedDifficultyData.Add(data);
        }

        /// <summary>
        /// Base difficulty data is optional; when it is set it is applied in every AddDifficulty
        /// branch that applies anything.
        /// </summary>
        static void AddBaseDifficultyData(DALROVO.CoreSystem.Core core)
        {
            if (difConfig.BaseDifficultyData)
            {
                AddAppliedDifficultyData(core, difConfig.BaseDifficultyData);
            }
        }

        /// <summary>
        /// The record is cleared even without a core, so stale entries never survive into the next
        /// AddDifficulty.
        /// </summary>
        static void RemoveAppliedDifficultyData(DALROVO.CoreSystem.Core core)
        {
            if (core != null)
            {
                foreach (var data in _appliedDifficultyData)
                {
                    if (data != null)
                    {
                        RemoveAbilityEvent.Trigger(core, data);
                    }
                }
            }

            _appliedDifficultyData.Clear();
        }

        /// <summary>
        /// Removes a single asset, as used when OnDifButtonClicked swaps default data. List.Remove
        /// drops only the first matching record.
        /// </summary>
        static void RemoveAppliedDifficultyData(DALROVO.CoreSystem.Core core, POBItemDataSO data)
        {
            if (data == null)
            {
                return;
            }

            if (core != null)
            {
                RemoveAbilityEvent.Trigger(core, data);
            }

            _appliedDifficultyData.Remove(data);
        }

        /// <summary>
        /// Removes the recorded data, drops destroyed UI entries and strips any ability that a
        /// selection UI element still holds. The amount is zeroed, and the flag is cleared so that
        /// AddDifficulty will run again.
        /// </summary>
        static void RemoveDifficulty()
        {
            TryGetPlayerCore(out var core);
            RemoveAppliedDifficultyData(core);
            PruneDestroyedUiElements();
            foreach (var ui in uiElements.Values)
            {
                ui.RemoveAbilityIfActive();
            }
            CurrentDifficultyAmount = 0;
            _difficultyApplied = false;
        }

        /// <summary>
        /// Applies at most once until RemoveDifficulty or a reset clears the flag, and needs a
        /// player core. New-system endless applies the endless list plus base data. Weekly applies
        /// base data only and leaves CurrentDifficultyType unchanged. Tutorial, training and the
        /// weekly tower lobby force Normal plus base data. Every other run applies the default
        /// data, then base data, then the saved selection stacks.
        /// </summary>
        static void AddDifficulty()
        {
            if (_difficultyApplied)
            {
                return;
            }

            if (!TryGetPlayerCore(out var core))
            {
                return;
            }

            EnsureDifficultyDataForCurrentSlot();
            _appliedDifficultyData.Clear();

            if (EndlessSystemSwitch.UseNewSystem && POBSceneManager.CurrentRunMode == GameRunMode.Endless)
            {
                CurrentDifficultyType = DifficultyType.Endless;
                CurrentDifficultyAmount = 0;

                var endlessConfig = ConfigInitSingleton<EndlessConfig>.Current;
                // A missing config or a missing list skips the endless data, and base data is
                // still applied.
                if (endlessConfig?.EndlessDifficultyData is IReadOnlyList<POBItemDataSO> endlessData)
                {
                    foreach (var data in endlessData)
                    {
                        if (data != null)
                        {
                            AddAppliedDifficultyData(core, data);
                        }
                    }
                }

                AddBaseDifficultyData(core);
                _difficultyApplied = true;
                return;
            }

            if (POBSceneManager.CurrentRunMode == GameRunMode.WeeklyChallenge)
            {
                CurrentDifficultyAmount = 0;
                AddBaseDifficultyData(core);
                _difficultyApplied = true;
                return;
            }

            if (POBSceneManager.CurrentRunMode == GameRunMode.Tutorial ||
                POBSceneManager.CurrentRunMode == GameRunMode.Training ||
                IsWeeklyTowerLobby)
            {
                CurrentDifficultyType = DifficultyType.Normal;
                CurrentDifficultyAmount = 0;
                AddBaseDifficultyData(core);
                _difficultyApplied = true;
                return;
            }

            var difficultyType = CurrentDifficultyType;
            // Inside an endless context, the difficulty frozen in the endless save is used instead
            // of the menu choice.
            if (ShouldUseEndlessSnapshotDifficulty())
            {
                difficultyType = EndlessUtilities.CurrentEndlessSave.snapshotDifficultyType;
            }

            // Without default data for the type, nothing is applied and the flag stays false, so a
            // later call tries again.
            if (!TryGetDefaultDifficultyData(difficultyType, out var defaultData))
            {
                _appliedDifficultyData.Clear();
                _difficultyApplied = false;
                return;
            }

            AddAppliedDifficultyData(core, defaultData);
            AddBaseDifficultyData(core);
            LoadSelection();
            _difficultyApplied = true;
        }

        /// <summary>
        /// Tower is always skipped, so SwitchMode(ModeType.Tower) returns early because modeInfos
        /// lacks it. A mode gets a button only when it has content and both the demo config and the
        /// weekly gate allow it. It ends on Basic, which does nothing if Basic got no button.
        /// </summary>
        private void GenerateModes()
        {
            foreach (ModeType mode in Enum.GetValues(typeof(ModeType)))
            {
                if (mode == ModeType.Tower)
                {
                    continue;
                }

                if (modeContentMap.ContainsKey(mode) &&
                    DemoBuildConfig.Instance.IsModeAllowed(mode) &&
                    WeeklyChallengeMenuGate.IsModeAvailable(mode))
                {
                    GameObject go = Instantiate(defaultButton, modeButtonContainer);
                    Button button = go.GetComponent<Button>();
                    button.onClick.AddListener(() => { SwitchMode(mode); });

                    POBButtonSelector buttonSelector = go.GetComponentInChildren<POBButtonSelector>();
                    if (buttonSelector != null)
                    {
                        ModeType capturedMode = mode;
                        RectTransform btnRect = button.transform as RectTransform;
                        buttonSelector.OnSelected += () =>
                        {
                            string content = textConfig.DifficultyDes.GetText(capturedMode.ToString());
                            DescriptionText.Show(btnRect, content);
                        };
                        buttonSelector.OnDeselected += () =>
                        {
                            DescriptionText.Hide();
                        };
                    }

                    modeInfos[mode] = (button, buttonSelector);
                }
            }

            SwitchMode(ModeType.Basic);
        }

        /// <summary>
        /// Runs once, and needs the button template and a scroll view above the mode container. It
        /// clones that whole scroll view as a second column placed right after it, shifted right by
        /// the source width, and also clones the selection border. Both clones start hidden, and
        /// one button is added per track value.
        /// </summary>
        void GenerateWeeklyTrackSelector()
        {
            if (weeklyTrackSelector || !defaultButton || !modeButtonContainer)
            {
                return;
            }

            var scrollRect = modeButtonContainer.GetComponentInParent<ScrollRect>(true);
            if (!scrollRect || !scrollRect.content)
            {
                return;
            }

            weeklyTrackSelector = Instantiate(scrollRect.gameObject, scrollRect.transform.parent);
            weeklyTrackSelector.name = "WeeklyTrackScrollView";
            weeklyTrackSelector.transform.SetSiblingIndex(scrollRect.transform.GetSiblingIndex() + 1);
            if (modeSelectionObj)
            {
                weeklyTrackSelectionObj = Instantiate(modeSelectionObj, modeSelectionObj.transform.parent);
                weeklyTrackSelectionObj.name = "WeeklyTrackSelectionBorder";
                weeklyTrackSelectionObj.SetActive(false);
            }
            var sourceRect = (RectTransform)scrollRect.transform;
            ((RectTransform)weeklyTrackSelector.transform).anchoredPosition =
                sourceRect.anchoredPosition + new Vector2(sourceRect.rect.width, 0f);
            weeklyTrackSelector.SetActive(false);

            var container = weeklyTrackSelector.GetComponent<ScrollRect>().content;
            foreach (DALROVO.Managers.WeeklyChallengeTrackType track in Enum.GetValues(typeof(DALROVO.Managers.WeeklyChallengeTrackType)))
            {
                GameObject go = Instantiate(defaultButton, container);
                go.name = $"WeeklyTrack_{track}";
                go.SetActive(true);
                Button button = go.GetComponent<Button>();
                DALROVO.Managers.WeeklyChallengeTrackType capturedTrack = track;
                button.onClick.AddListener(() => SelectWeeklyTrack(capturedTrack));
                weeklyTrackButtons[track] = button;
            }

            // The starting track follows the manager when one exists, and falls back to Standard.
            selectedWeeklyTrack = MonoSingleton<DALROVO.Managers.WeeklyChallengeManager>.Instance?.CurrentTrack ?? DALROVO.Managers.WeeklyChallengeTrackType.Standard;
            RefreshWeeklyTrackButtons();
        }

        /// <summary>
        /// Shows the track column only when asked and when it exists. The weekly content and lock
        /// layout move 250 units right while the column is shown; for example, a cached base of
        /// (100,0) becomes (350,0) and then returns to (100,0). It runs on every SwitchMode call,
        /// so leaving weekly mode restores the base positions.
        /// </summary>
        void SetWeeklyTrackColumnVisible(bool visible)
        {
            bool showSelector = visible && weeklyTrackSelector;
            if (weeklyTrackSelector)
            {
                weeklyTrackSelector.SetActive(showSelector);
            }

            if (!modeContentMap.TryGetValue(ModeType.WeeklyChallenge, out GameObject weeklyContent) ||
                !weeklyContent ||
                weeklyContent.transform is not RectTransform weeklyRect)
            {
                return;
            }

            if (!weeklyLayoutPositionCached)
            {
                weeklyLayoutBaseAnchoredPosition = weeklyRect.anchoredPosition;
                weeklyLayoutPositionCached = true;
            }

            weeklyRect.anchoredPosition = weeklyLayoutBaseAnchoredPosition +
                (showSelector ? Vector2.right * WeeklyLayoutTrackOffsetX : Vector2.zero);

            if (lockLayout && lockLayout.transform is RectTransform lockRect)
            {
                if (!weeklyLockLayoutPositionCached)
                {
                    weeklyLockLayoutBaseAnchoredPosition = lockRect.anchoredPosition;
                    weeklyLockLayoutPositionCached = true;
                }

                lockRect.anchoredPosition = weeklyLockLayoutBaseAnchoredPosition +
                    (showSelector ? Vector2.right * WeeklyLayoutTrackOffsetX : Vector2.zero);
            }

            if (showSelector)
            {
                RefreshWeeklyTrackButtons();
            }
        }

        /// <summary>
        /// Tells the manager about the new track. If the weekly mode is on screen, it re-runs
        /// SwitchMode, because the unlock requirement and the rule text depend on the track.
        /// </summary>
        void SelectWeeklyTrack(DALROVO.Managers.WeeklyChallengeTrackType track)
        {
            selectedWeeklyTrack = track;
            MonoSingleton<DALROVO.Managers.WeeklyChallengeManager>.Instance?.SelectTrack(track);

            if (currentMode == ModeType.WeeklyChallenge)
            {
                SwitchMode(ModeType.WeeklyChallenge);
            }
            else
            {
                RefreshWeeklyTrackButtons();
            }
        }

        /// <summary>
        /// Labels are always refreshed. The selection border is moved onto the chosen track only
        /// while the column is active and both the border and a button for the track exist.
        /// </summary>
        void RefreshWeeklyTrackButtons()
        {
            foreach (var pair in weeklyTrackButtons)
            {
                var text = pair.Value.GetComponentInChildren<TextMeshProUGUI>(true);
                if (text)
                {
                    text.text = GetWeeklyTrackLabel(pair.Key);
                }
            }

            if (!weeklyTrackSelector ||
                !weeklyTrackSelector.activeSelf ||
                !weeklyTrackSelectionObj ||
                !weeklyTrackButtons.TryGetValue(selectedWeeklyTrack, out Button selectedButton))
            {
                return;
            }

            weeklyTrackSelectionObj.SetActive(true);
            MoveSelect(weeklyTrackSelectionObj.transform, selectedButton.transform);
        }

        /// <summary>
        /// Standard is labelled with Basic's mode name, and every other track with Tower's mode
        /// name.
        /// </summary>
        static string GetWeeklyTrackLabel(DALROVO.Managers.WeeklyChallengeTrackType track)
        {
            ModeType mode = track == DALROVO.Managers.WeeklyChallengeTrackType.Standard
                ? ModeType.Basic
                : ModeType.Tower;
            return textConfig.DifficultyName.GetText(mode.ToString());
        }

        /// <summary>
        /// Weekly mode borrows another mode's unlock requirement: the Tower track checks Tower's
        /// requirement and any other track checks Basic's. Other modes check their own requirement.
        /// </summary>
        ModeType GetUnlockRequirementMode(ModeType mode)
        {
            if (mode != ModeType.WeeklyChallenge)
            {
                return mode;
            }

            return selectedWeeklyTrack == DALROVO.Managers.WeeklyChallengeTrackType.Tower
                ? ModeType.Tower
                : ModeType.Basic;
        }

        /// <summary>
        /// Unknown modes are ignored. The method hides all mode content and the abandon button,
        /// then decides between unlocked content, endless save info or a lock message. currentMode
        /// is assigned before RefreshSelectionInteractionState, because that method reads the field
        /// rather than the argument.
        /// </summary>
        private void SwitchMode(ModeType mode)
        {
            if (!modeInfos.TryGetValue(mode, out var modeInfo))
            {
                return;
            }

            if (mode == ModeType.WeeklyChallenge)
            {
                // Re-reads the track from the manager, so a track chosen elsewhere wins over the
                // panel's copy.
                selectedWeeklyTrack = MonoSingleton<DALROVO.Managers.WeeklyChallengeManager>.Instance?.CurrentTrack ?? selectedWeeklyTrack;
            }

            MoveSelect(modeSelectionObj.transform, modeInfo.Item1.transform);

            foreach (var pair in modeContentMap)
            {
                pair.Value.SetActive(false);
            }
            if (abandonEndlessButton)
            {
                abandonEndlessButton.gameObject.SetActive(false);
            }
            SetWeeklyTrackColumnVisible(mode == ModeType.WeeklyChallenge);

            ModeType unlockRequirementMode = GetUnlockRequirementMode(mode);
            // A mode without a configured requirement is always unlocked.
            if (difConfig.ModeUnlockRequirements.TryGetValue(unlockRequirementMode, out var requiredDifficulty))
            {
                // Compares by enum order, so finishing any difficulty at or beyond the requirement
                // unlocks the mode.
                if (HighestFinishedDifficulty >= requiredDifficulty)
                {
                    lockLayout.SetActive(false);
                    startButton.gameObject.SetActive(true);
                    if (mode == ModeType.Endless)
                    {
                        if (EndlessSystemSwitch.UseNewSystem)
                        {
                            // With a new-system blueprint save, the room count is shown with an
                            // abandon option; otherwise the endless description is shown in place
                            // of the mode content.
                            if (SaveUtilities.HasEndlessBlueprintSave())
                            {
                                var endlessSave = SaveUtilities.LoadEndlessBlueprintSave();
                                var roomText = textConfig.UIContent.GetText("Current");
                                var endlessModeText = textConfig.DifficultyName.GetText("Endless");
                                var roomCountText = endlessSave.saveTotalRoomCount.ToString().StringColor(textConfig.IDColor);
                                var saveRoomText = string.Format(
                                    textConfig.UIContent.GetText("EndlessSaveRoomFormat"),
                                    roomCountText);
                                ShowLockInfo(roomText + ": " + endlessModeText + " · " + saveRoomText);
                                if (abandonEndlessButton)
                                {
                                    abandonEndlessButton.gameObject.SetActive(true);
                                }
                            }
                            else
                            {
                                ShowNewEndlessDescription();
                            }
                        }
                        else if (mode == ModeType.Endless && SaveUtilities.HasEndlessSave())
                        {
                            var endlessSave = SaveUtilities.LoadEndlessSave();
                            if (endlessSave != null)
                            {
                                var roomText = textConfig.UIContent.GetText("Current");
                                var endlessModeText = textConfig.DifficultyName.GetText("Endless");
                                var waveText = endlessSave.currentWave.ToString().StringColor(textConfig.IDColor);
                                // Adds up, for each saved selection config with a positive stack,
                                // the DifficultyAmount of its level at index stack-1. For example,
                                // stacks of 2 and 0 add only the second level's amount, and a sum
                                // of 3 is shown as "+3".
                                int totalStepReduction = 0;
                                foreach (var configName in endlessSave.snapshotDifficultyInfo.Keys)
                                {
                                    var config = configs.Values.FirstOrDefault(c => c != null && c.name == configName);
                                    if (config == null)
                                    {
                                        continue;
                                    }

                                    int stack = endlessSave.snapshotDifficultyInfo[configName];
                                    if (stack <= 0)
                                    {
                                        continue;
                                    }

                                    int reductionPerStep = config.DifficultyData[stack - 1].DifficultyAmount;
                                    totalStepReduction += reductionPerStep;
                                }
                                var modeNameText = textConfig.DifficultyName.GetText(endlessSave.snapshotDifficultyType.ToString())
                                    .StringColor(textConfig.IDColor);
                                // Nothing is appended when the selection adds no amount.
                                var rewardText = totalStepReduction > 0
                                    ? string.Format("+{0}", totalStepReduction).StringColor(textConfig.CostColor)
                                    : "";
                                var saveInfo = $"{modeNameText} {rewardText}";
                                ShowLockInfo(roomText + ": " + endlessModeText + "  " + waveText + "\n" + saveInfo);
                                if (abandonEndlessButton)
                                {
                                    abandonEndlessButton.gameObject.SetActive(true);
                                }
                            }
                            else
                            {
                                SetModeContentActive(mode, true);
                            }
                        }
                        else
                        {
                            SetModeContentActive(mode, true);
                        }
                    }
                    else
                    {
                        SetModeContentActive(mode, true);
                    }
                }
                else
                {
                    // Locked: the start button is hidden and the lock text names the difficulty
                    // that must be cleared, while the mode content stays hidden.
                    startButton.gameObject.SetActive(false);
                    var clearText = textConfig.UIContent.GetText("Clear");
                    var modeNameText = textConfig.DifficultyName.StringColor(requiredDifficulty.ToString(),
                        textConfig.IDColor);
                    var unlockText = textConfig.UIContent.GetText("Unlock");
                    ShowLockInfo(clearText + modeNameText + unlockText);
                }
            }
            else
            {
                startButton.gameObject.SetActive(true);
                lockLayout.SetActive(false);
                SetModeContentActive(mode, true);
            }

            currentMode = mode;
            ApplyDifficultySelectionVisibility(mode);
            RefreshSelectionInteractionState();
            if (mode == ModeType.WeeklyChallenge)
            {
                RefreshWeeklyTrackButtons();
                ShowWeeklyChallengeInfoTexts();
                RefreshWeeklyChallengeInfo(true);
            }
        }

        void SetModeContentActive(ModeType mode, bool active)
        {
            if (modeContentMap.TryGetValue(mode, out var content) && content)
            {
                content.SetActive(active);
            }
        }

        bool IsNewEndlessMode(ModeType mode)
        {
            return mode == ModeType.Endless && EndlessSystemSwitch.UseNewSystem;
        }

        /// <summary>
        /// Reuses the weekly content's rules text to show the endless description, with the
        /// countdown and seed hidden.
        /// </summary>
        void ShowNewEndlessDescription()
        {
            if (lockLayout)
            {
                lockLayout.SetActive(false);
            }

            SetModeContentActive(ModeType.WeeklyChallenge, true);
            if (weeklyCountdownText)
            {
                weeklyCountdownText.gameObject.SetActive(false);
            }
            if (weeklySeedText)
            {
                weeklySeedText.gameObject.SetActive(false);
            }
            if (weeklyRulesText)
            {
                weeklyRulesText.gameObject.SetActive(true);
                weeklyRulesText.SetText(textConfig.DifficultyDes.GetText("Endless_Des"), true);
            }
        }

        /// <summary>
        /// Does nothing unless both the layout and its text are assigned.
        /// </summary>
        void ShowLockInfo(string text)
        {
            if (!lockLayout || !lockInfo)
            {
                return;
            }

            ApplyDefaultLockInfoStyle();
            lockLayout.SetActive(true);
            lockInfo.text = text;
        }

        /// <summary>
        /// Applied on every ShowLockInfo call, so the lock text is always drawn at a fixed size and
        /// centred, whatever style it had before.
        /// </summary>
        void ApplyDefaultLockInfoStyle()
        {
            if (!lockInfo)
            {
                return;
            }

            lockInfo.enableAutoSizing = false;
            lockInfo.fontSize = 36f;
            lockInfo.fontSizeMin = 18f;
            lockInfo.fontSizeMax = 72f;
            lockInfo.alignment = TextAlignmentOptions.Center;
        }

        void ShowWeeklyChallengeInfoTexts()
        {
            if (weeklyRulesText)
            {
                weeklyRulesText.gameObject.SetActive(true);
            }
            if (weeklyCountdownText)
            {
                weeklyCountdownText.gameObject.SetActive(true);
            }
            if (weeklySeedText)
            {
                weeklySeedText.gameObject.SetActive(true);
            }
        }

        /// <summary>
        /// New-system endless hides every difficulty control and the seed help. The seed field and
        /// random button show only in Basic and old-system Endless, so Weekly, Tutorial and
        /// Training hide them. The selection lock object shows while selection difficulty is still
        /// locked.
        /// </summary>
        void ApplyDifficultySelectionVisibility(ModeType mode)
        {
            bool isNewEndless = IsNewEndlessMode(mode);
            if (isNewEndless)
            {
                HideSeedHelp();
            }
            bool showSeedInput = !isNewEndless &&
                                 (mode == ModeType.Basic || mode == ModeType.Endless);

            if (defaultContainer)
            {
                defaultContainer.gameObject.SetActive(!isNewEndless);
            }

            if (container)
            {
                container.gameObject.SetActive(!isNewEndless);
            }

            if (selectionDifficultyObj)
            {
                selectionDifficultyObj.gameObject.SetActive(!isNewEndless && !ActiveSelectionDif);
            }

            if (resetButton)
            {
                resetButton.gameObject.SetActive(!isNewEndless);
            }

            if (selectAllButton)
            {
                selectAllButton.gameObject.SetActive(!isNewEndless);
            }

            if (difficultyAmountText)
            {
                difficultyAmountText.gameObject.SetActive(!isNewEndless);
            }

            if (seedInputField)
            {
                seedInputField.gameObject.SetActive(showSeedInput);
            }

            if (randomSeedButton)
            {
                randomSeedButton.gameObject.SetActive(showSeedInput);
            }
        }

        /// <summary>
        /// Asks for confirmation first. The persisted run is ended for analytics before its data is
        /// cleared, and SwitchMode then redraws the endless view without the save.
        /// </summary>
        private void AbandonEndlessSave()
        {
            OpenConfirmPanel.Trigger(("DeleteSave", () =>
            {
                POBRunAnalyticsTracker.EndPersistedRunBeforeClear(DALROVO.POBRunTerminationFact.Abandon("abandon_to_base"));
                if (EndlessSystemSwitch.UseNewSystem)
                {
                    SaveUtilities.ClearNewEndlessRunState();
                }
                else
                {
                    EndlessUtilities.ClearEndlessSave();
                }

                SwitchMode(ModeType.Endless);
            }));
        }

        /// <summary>
        /// Chooses the object stored in lastSelected: the current default difficulty button in
        /// Basic or old-system Endless when one exists, otherwise the start button.
        /// </summary>
        private void AfterModeSwitch()
        {
            if (currentMode == ModeType.Endless && EndlessSystemSwitch.UseNewSystem)
            {
                lastSelected = startButton.gameObject;
            }
            else
            {
                lastSelected = (currentMode == ModeType.Basic || currentMode == ModeType.Endless) &&
                               defaultInfos.TryGetValue(CurrentDifficultyType, out var info)
                    ? info.Item1.gameObject
                    : startButton.gameObject;
            }
        }

        /// <summary>
        /// Makes every default button clickable, then records a PureBlood5 clear through the normal
        /// finish path, which also raises the highest finished difficulty.
        /// </summary>
        private void HandleUnlockDifficulty()
        {
            foreach (var item in defaultInfos.Values)
            {
                item.Item1.interactable = true;
            }

            CurrentDifficultyType = DifficultyType.PureBlood5;
            HandleFinishGame();
        }

        /// <summary>
        /// Handles RunCompletionEvent, except in weekly runs. It records the clear, each positive
        /// selection stack and the weapon series held at the end, and it can unlock the no-weapon
        /// and no-card achievements. The highest finished difficulty only ever rises, and a rise
        /// makes the next default button clickable.
        /// </summary>
        private void HandleFinishGame()
        {
            if (POBSceneManager.CurrentRunMode == GameRunMode.WeeklyChallenge)
            {
                return;
            }

            POBAchievements.RecordDifficultyClear(CurrentDifficultyType, CurrentDifficultyAmount);
            if (CurrentDifficultyType == DifficultyType.Normal)
            {
                POBAchievements.Unlock(SpecialAchievementType.ClearNormal);
            }

            // Captured before the clear is recorded, so the UI refresh happens when this very
            // clear unlocks selection difficulty.
            bool wasActiveSelectionDif = ActiveSelectionDif;

            ClearedDifficulties.Add(CurrentDifficultyType);
            SaveUtilities.AddPermKeyAndFlush(SaveUtilities.ClearedDifficultiesKey,
                new List<DifficultyType>(ClearedDifficulties));

            // Stacks of 0 mean the config was not taken, so they are not recorded as cleared.
            foreach (var pair in CurrentDifficultyInfo)
            {
                if (pair.Value <= 0)
                {
                    continue;
                }

                if (!ClearedSelectionDifficulties.ContainsKey(pair.Key))
                {
                    ClearedSelectionDifficulties[pair.Key] = new HashSet<int>();
                }

                ClearedSelectionDifficulties[pair.Key].Add(pair.Value);
            }

            SaveSelectionDifficulties();

            var core = TryGetPlayerCore(out var playerCore) ? playerCore : null;
            var weaponInventory = core?.GetCoreComponent<PlayerInventory>()?.WeaponInventory;
            if (weaponInventory != null)
            {
                bool hadWeapon = false;
                foreach (var status in weaponInventory.CurrentStatus.Values)
                {
                    if (status?.WeaponData != null)
                    {
                        ClearedWeaponSeries.Add(status.WeaponData.WeaponSeries);
                        hadWeapon = true;
                    }
                }

                SaveUtilities.AddPermKeyAndFlush(SaveUtilities.ClearedWeaponSeriesKey,
                    new List<WeaponSeries>(ClearedWeaponSeries));

                // The achievement depends on an empty weapon list, and it is checked only when the
                // player's inventory is reachable.
                if (!hadWeapon)
                {
                    POBAchievements.Unlock(SpecialAchievementType.ClearNoWeapon);
                }

                var cardInventory = core?.GetCoreComponent<PlayerInventory>()?.CardInventory;
                if (cardInventory != null && cardInventory.TotalCards == 0)
                {
                    POBAchievements.Unlock(SpecialAchievementType.ClearNoCard);
                }
            }

            if (defaultInfos.TryGetValue(CurrentDifficultyType, out var tuple))
            {
                if (tuple.Item3)
                {
                    tuple.Item3.gameObject.SetActive(true);
                }
            }

            if (!wasActiveSelectionDif && ActiveSelectionDif)
            {
                RefreshSelectionDifficultyUI();
            }

            // A clear at or below the current highest ends here, so repeating an easier difficulty
            // never lowers the record.
            if (CurrentDifficultyType <= HighestFinishedDifficulty)
            {
                return;
            }

            CurrentDifficultyType.GetUnlockCardText();
            HighestFinishedDifficulty = CurrentDifficultyType;
            SaveUtilities.AddPermKey(SaveUtilities.HighestDifficultyUnlockedKey, HighestFinishedDifficulty);
            SaveUtilities.AddPermKeyAndFlush(SaveUtilities.HighestDifficultyWeakInferenceKey, false);
            // Moves to the next enum value. IsDefined stops at the last member, and the button
            // lookup skips values without configured data.
            var nextDifficulty = (DifficultyType)((int)CurrentDifficultyType + 1);
            if (Enum.IsDefined(typeof(DifficultyType), nextDifficulty) &&
                defaultInfos.TryGetValue(nextDifficulty, out var nextInfo))
            {
                nextInfo.Item1.interactable = true;
            }

            RefreshSelectionDifficultyUI();
        }

        private void RefreshSelectionDifficultyUI()
        {
            RefreshSelectionInteractionState();
        }

        /// <summary>
        /// Ends analytics for any persisted run before its keys are cleared, removes applied
        /// difficulty, clears the player's run state and turns off checkpoint restore. The flag
        /// reset lets the caller's following AddDifficulty apply the new choice.
        /// </summary>
        private static void PrepareFreshRunState(bool clearNewEndlessState)
        {
            POBRunAnalyticsTracker.EndPersistedRunBeforeClear(DALROVO.POBRunTerminationFact.Abandon("abandon_to_base"));
            RunCompletionEvent.ResetForNewRun();
            RemoveDifficulty();
            var player = PersistentSingleton<Player>.Instance;
            player?.ClearTransientRunStateForNewRun();
            EndlessUtilities.SetCheckpointRestoreMode(false);
            if (clearNewEndlessState)
            {
                SaveUtilities.ClearNewEndlessRunState();
            }
            else
            {
                SaveUtilities.ClearSessionKeysAndFlush();
            }

            _appliedDifficultyData.Clear();
            _difficultyApplied = false;
        }

        /// <summary>
        /// Used for the weekly tower lobby, which always runs at Normal.
        /// </summary>
        internal static void PrepareWeeklyTowerRunState()
        {
            PrepareFreshRunState(false);
            CurrentDifficultyType = DifficultyType.Normal;
        }

        internal static void ApplyRunDifficulty()
        {
            AddDifficulty();
        }

        /// <summary>
        /// Removal clears the applied flag, so the following AddDifficulty rebuilds the data from
        /// the current run mode.
        /// </summary>
        internal static void ReapplyRunDifficulty()
        {
            RemoveDifficulty();
            AddDifficulty();
        }

        void StartGame()
        {
            StartGameAsync().Forget();
        }

        /// <summary>
        /// Unprotected slots pass at once. A protected slot must support standard repair, pass a
        /// dry run and come out of the real repair no longer protected. Each failure logs, alerts
        /// the player and returns false, which stops the run from starting.
        /// </summary>
        private static bool EnsureProtectedSlotReadyForFreshBlueprint()
        {
            if (!SaveUtilities.IsCurrentSlotWriteProtected)
            {
                return true;
            }

            int slotIndex = SaveUtilities.CurrentSlotIndex;
            if (!SaveUtilities.IsCurrentSlotStandardRepairProtection)
            {
                Debug.LogError($"[Blueprint][ProtectedSave] Slot {slotIndex} cannot use standard repair.");
                LocalizationUtilities.ShowAlertFromUITable("ProtectedSaveRepairUnavailable");
                return false;
            }

            var preview = SaveUtilities.DryRunCurrentStandardSlotRepair();
            if (!preview.CanRepair)
            {
                Debug.LogError(
                    $"[Blueprint][ProtectedSave] Slot {slotIndex} repair is unavailable: {preview.Reason}");
                LocalizationUtilities.ShowAlertFromUITable("ProtectedSaveRepairUnavailable");
                return false;
            }

            var result = SaveUtilities.ApplyCurrentStandardSlotRepair();
            if (!result.Success || SaveUtilities.IsCurrentSlotWriteProtected)
            {
                Debug.LogError($"[Blueprint][ProtectedSave] Slot {slotIndex} repair failed: {result.Error}");
                LocalizationUtilities.ShowAlertFromUITable("ProtectedSaveRepairFailed");
                return false;
            }

            return true;
        }

        /// <summary>
        /// Most fresh starts follow the same order: save the choice, PrepareFreshRunState, set the
        /// run mode, AddDifficulty, reset progress, then change the scene. The run mode must be set
        /// before AddDifficulty because that method branches on it, and PrepareFreshRunState must
        /// come first so the applied flag is clear.
        /// </summary>
        private async UniTaskVoid StartGameAsync()
        {
            CompetitiveRunContext.Clear();
            if (currentMode != ModeType.WeeklyChallenge)
            {
                MonoSingleton<DALROVO.Managers.WeeklyChallengeManager>.Instance?.ResetRunState();
            }
            EndlessCycleTracker.Reset();
            switch (currentMode)
            {
                case ModeType.Basic:
                    if (!EnsureProtectedSlotReadyForFreshBlueprint())
                    {
                        return;
                    }
                    TryStartBasicRun(seedInputField.text);
                    break;
                case ModeType.Tower:
                    SaveDifficulty();
                    PrepareFreshRunState(false);
                    POBSceneManager.CurrentRunMode = GameRunMode.Tower;
                    AddDifficulty();
                    GameProgressManager.ResetRoundProgressForNewRun(true);
                    PersistentSingleton<POBSceneManager>.Instance.ChangeToTowerBase(
                        POBRunEntryAnalyticsContext.ForIntent(POBRunEntryIntent.Fresh));
                    break;
                case ModeType.Endless:
                    if (EndlessSystemSwitch.UseNewSystem)
                    {
                        // New-system endless decides between resuming, repairing, falling back or
                        // starting fresh from the cached level save and the persisted endless
                        // save.
                        var blueprintLevelSave = SaveUtilities.GetCachedLevelSaveOrLoadForCurrentSystem(false);
                        var persistedEndlessSave = EndlessUtilities.PeekPersistedEndlessSave();
                        var resumeDecision = EndlessResumeDecision.Resolve(
                            true,
                            blueprintLevelSave,
                            persistedEndlessSave,
                            roomName =>
                            {
                                if (string.IsNullOrEmpty(roomName) ||
                                    !ConfigLoadSingleton<LevelConfig>.Current.AllRooms.Contains(roomName))
                                {
                                    return RoomType.StartRoom;
                                }

                                RoomType roomType = ConfigLoadSingleton<LevelConfig>.Current.GetRoomType(roomName);
                                if (roomType != RoomType.StartRoom &&
                                    EndlessUtilities.TryGetSavedIncomingDoor(blueprintLevelSave, roomName, out var incomingDoor) &&
                                    incomingDoor.RoomType == RoomType.CycleEndRoom)
                                {
                                    return RoomType.CycleEndRoom;
                                }

                                return roomType;
                            },
                            true);
                        // A repair rebuilds the missing endless save from the level save and then
                        // continues as a resume.
                        if (resumeDecision.Kind == EndlessResumeKind.RepairNewEndlessCheckpoint)
                        {
                            Debug.LogWarning($"[Endless][Resume] 基地入口检测到新版无尽缺少 EndlessSave，尝试修复并继续: SlotIndex={SaveUtilities.CurrentSlotIndex}, saveRoomName='{blueprintLevelSave?.saveRoomName}', totalRoom={blueprintLevelSave?.saveTotalRoomCount}");
                            persistedEndlessSave = EndlessUtilities.RepairMissingEndlessSaveFromLevelSave(blueprintLevelSave);
                        }

                        // A fallback ends and clears the broken checkpoint and starts a new
                        // endless run with a forced fresh blueprint.
                        if (resumeDecision.Kind == EndlessResumeKind.FallbackToBase)
                        {
                            Debug.LogWarning($"[Endless][Resume] 基地继续检测到新版无尽 checkpoint 不完整，清理异常 checkpoint 后新开无尽: SlotIndex={SaveUtilities.CurrentSlotIndex}, saveRoomName='{blueprintLevelSave?.saveRoomName}', hasEndlessSave={persistedEndlessSave != null}");
                            POBRunAnalyticsTracker.EndPersistedRunBeforeClear(DALROVO.POBRunTerminationFact.Abandon("abandon_to_base"));
                            SaveUtilities.ClearInvalidEndlessCheckpointForBaseFallback();
                            EndlessUtilities.SetCheckpointRestoreMode(false);
                            POBSceneManager.CurrentRunMode = GameRunMode.None;
                            await TryStartBlueprintEndless(GetNewEndlessSeedOverride(seedInputField.text, resumeDecision), true);
                            return;
                        }

                        // Resume and repair continue the saved run, and any other decision forces
                        // a new one.
                        bool shouldResumeExisting = resumeDecision.Kind == EndlessResumeKind.ResumeNewEndlessCheckpoint ||
                                                    resumeDecision.Kind == EndlessResumeKind.RepairNewEndlessCheckpoint;
                        await TryStartBlueprintEndless(GetNewEndlessSeedOverride(seedInputField.text, resumeDecision), !shouldResumeExisting, resumeDecision, persistedEndlessSave);
                    }
                    else
                    {
                        string blueprintSeedInput = seedInputField.text;
                        // Old-system endless continues with the saved seed when an endless save
                        // loads. Only a fresh start needs the protected-slot check.
                        bool continuingEndless = EndlessUtilities.TryLoadEndlessSave();
                        if (continuingEndless)
                        {
                            blueprintSeedInput = EndlessUtilities.CurrentEndlessSave.seed;
                        }
                        else if (!EnsureProtectedSlotReadyForFreshBlueprint())
                        {
                            return;
                        }
                        if (!PersistentSingleton<POBSceneManager>.Instance.TryGetNewBlueprint(blueprintSeedInput, 99))
                        {
                            break;
                        }

                        CompetitiveRunContext.Clear();
                        POBSceneManager.CurrentRunMode = GameRunMode.Endless;
                        // A continued run restores its checkpoint, preloads saved weapons and
                        // mods, then raises the load events instead of applying a fresh
                        // difficulty.
                        if (continuingEndless)
                        {
                            EndlessUtilities.PrepareCheckpointRestore(PersistentSingleton<Player>.Instance.Core);
                            SaveUtilities.FlushDirtyOnly();
                            await WeaponDataProvider.PreloadSavedWeaponsForCurrentSlotAsync();
                            await WeaponModDataProvider.PreloadSavedWeaponModsForCurrentSlotAsync();
                            LoadGameEvent.Trigger();
                            LoadPlayerEvent.Trigger();
                        }
                        else
                        {
                            SaveDifficulty();
                            PrepareFreshRunState(false);
                            AddDifficulty();
                            GameProgressManager.ResetRoundProgressForNewRun(true);
                        }
                        PersistentSingleton<POBSceneManager>.Instance.ChangeUniqueRoom(
                            RoomType.EndlessRoom,
                            POBRunEntryAnalyticsContext.ForIntent(continuingEndless
                                ? POBRunEntryIntent.Resume
                                : POBRunEntryIntent.Fresh));
                    }
                    break;
                case ModeType.Tutorial:
                    SaveDifficulty();
                    POBSceneManager.CurrentRunMode = GameRunMode.Tutorial;
                    // These modes skip PrepareFreshRunState, so ReapplyRunDifficulty clears the
                    // old data itself. The run mode is set first, so AddDifficulty takes the
                    // Normal-plus-base branch.
                    ReapplyRunDifficulty();
                    GameProgressManager.ResetRoundProgressForNewRun(true);
                    PersistentSingleton<POBSceneManager>.Instance.ChangeRoom(LevelType.Level_1, tutorialRoomConfig.name,
                        analyticsEntryContext: POBRunEntryAnalyticsContext.ForIntent(POBRunEntryIntent.Fresh));
                    break;
                case ModeType.Training:
                    SaveDifficulty();
                    POBSceneManager.CurrentRunMode = GameRunMode.Training;
                    ReapplyRunDifficulty();
                    GameProgressManager.ResetRoundProgressForNewRun(true);
                    PersistentSingleton<POBSceneManager>.Instance.ChangeUniqueRoom(RoomType.TrainingRoom,
                        POBRunEntryAnalyticsContext.ForIntent(POBRunEntryIntent.Fresh));
                    break;
                case ModeType.WeeklyChallenge:
                    var weeklyManager = MonoSingleton<DALROVO.Managers.WeeklyChallengeManager>.Instance;
                    // Without a ready manager and its config, the start is dropped after a
                    // warning.
                    if (weeklyManager == null || !weeklyManager.IsReady || weeklyManager.Config == null)
                    {
                        Debug.LogWarning($"[WeeklyChallenge] StartGame aborted: manager={weeklyManager != null}, IsReady={weeklyManager?.IsReady}, Config={weeklyManager?.Config != null}");
                        break;
                    }

                    // Uses server time when the platform service provides it, and local UTC
                    // otherwise.
                    DateTime utcNow = PlatformServiceFactory.Instance.GetServerUtcNowOrFallback(DateTime.UtcNow);
                    // The Tower track does not start a run here: it enters the tower base with run
                    // mode None. That combination is what IsWeeklyTowerLobby detects.
                    if (selectedWeeklyTrack == DALROVO.Managers.WeeklyChallengeTrackType.Tower)
                    {
                        weeklyManager.SelectTrack(DALROVO.Managers.WeeklyChallengeTrackType.Tower);
                        if (!weeklyManager.CanBeginTowerChallenge(utcNow, out var towerError))
                        {
                            Debug.LogWarning($"[WeeklyTower] Enter lobby rejected: {towerError}; {weeklyManager.TowerPlanError}");
                            LocalizationUtilities.ShowAlert(
                                LocalizationUtilities.GetText(textConfig.DifficultyDes, "Weekly_TowerUnavailable"),
                                2f);
                            break;
                        }

                        if (!EnsureProtectedSlotReadyForFreshBlueprint())
                        {
                            break;
                        }

                        SaveDifficulty();
                        PrepareFreshRunState(false);
                        POBSceneManager.CurrentRunMode = GameRunMode.None;
                        GameProgressManager.ResetRoundProgressForNewRun(true);
                        PersistentSingleton<POBSceneManager>.Instance.ChangeToTowerBase(
                            POBRunEntryAnalyticsContext.ForIntent(POBRunEntryIntent.Fresh));
                        break;
                    }

                    weeklyManager.SelectTrack(DALROVO.Managers.WeeklyChallengeTrackType.Standard);
                    if (!weeklyManager.CanBeginRun(utcNow, out var beginError))
                    {
                        Debug.LogWarning($"[WeeklyChallenge] StartGame rejected: {beginError}");
                        break;
                    }

                    if (!EnsureProtectedSlotReadyForFreshBlueprint())
                    {
                        break;
                    }

                    // The standard weekly blueprint comes from the cycle seed plus the config's
                    // profile and ruleset values, so every player of a cycle gets the same layout.
                    var payload = new DALROVO.Utilities.BlueprintV2.SharedRunCodePayload
                    {
                        RawSeed = weeklyManager.CycleSeed,
                        AlgorithmId = "pob.blueprint",
                        AlgorithmVersion = 2,
                        ProfileId = "weekly",
                        ProfileVersion = weeklyManager.Config.ProfileVersion,
                        RulesetRevision = weeklyManager.Config.RulesetRevision,
                        SelectedWeeklyRules = weeklyManager.SelectedRuleSet
                    };
                    var blueprintResult = PersistentSingleton<POBSceneManager>.Instance.TryGetNewBlueprint(
                        payload,
                        weeklyManager.GetEffectiveMaxSteps(),
                        DALROVO.Utilities.BlueprintV2.BlueprintVariantPolicy.Automatic,
                        migrationPrefix: null);
                    if (!blueprintResult.Success)
                    {
                        break;
                    }

                    SaveDifficulty();
                    PrepareFreshRunState(false);
                    // Weekly run mode makes AddDifficulty apply base data only; the weekly rules
                    // and loadout are then applied by the manager.
                    POBSceneManager.CurrentRunMode = GameRunMode.WeeklyChallenge;
                    AddDifficulty();
                    weeklyManager.BeginRun();
                    await weeklyManager.ApplyRulesAsync(PersistentSingleton<Player>.Instance.Core, includeLoadout: true);
                    GameProgressManager.ResetRoundProgressForNewRun(true);
                    PersistentSingleton<POBSceneManager>.Instance.ChangeToStep(
                        0,
                        0,
                        POBRunEntryAnalyticsContext.ForIntent(POBRunEntryIntent.Fresh));
                    break;
            }
        }

        private void HandleRandomSeed()
        {
            // SetTextWithoutNotify writes the seed without firing the field's change events.
            seedInputField.SetTextWithoutNotify(TALVOLIXSeedUtility.Encode(TALVOLIXSeedUtility.NewRandomSeed(), true));
        }

        private void HandleSeedInputSubmit(string _)
        {
            SelectSeedInputFallback(startButton);
        }

        /// <summary>
        /// Returns true only when the seed field had focus, after moving focus to the start button;
        /// otherwise the cancel is left for other handlers.
        /// </summary>
        private bool TryConsumeSeedInputCancel()
        {
            if (!IsSeedInputFocused())
            {
                return false;
            }

            SelectSeedInputFallback(startButton);
            return true;
        }

        /// <summary>
        /// Polled from Update. Stick and d-pad input are summed, so a stick x of 0.3 plus a d-pad x
        /// of 1 gives 1.3 and moves focus right to the random seed button. Any other strong
        /// direction, such as a stick y of -0.8, moves focus to the start button. The latch allows
        /// one move per push.
        /// </summary>
        private void HandleSeedInputFieldGamepadEscape()
        {
            if (!IsSeedInputFocused())
            {
                seedInputNavigationHeld = false;
                return;
            }

            Gamepad gamepad = Gamepad.current;
            if (gamepad == null)
            {
                return;
            }

            Vector2 navigation = gamepad.leftStick.ReadValue() + gamepad.dpad.ReadValue();
            bool hasHorizontalNavigation =
                Mathf.Abs(navigation.x) > SeedInputNavigationThreshold ||
                Mathf.Abs(navigation.y) > SeedInputNavigationThreshold;

            if (!hasHorizontalNavigation)
            {
                seedInputNavigationHeld = false;
                return;
            }

            if (seedInputNavigationHeld)
            {
                return;
            }

            seedInputNavigationHeld = true;
            SelectSeedInputFallback(navigation.x > SeedInputNavigationThreshold ? randomSeedButton : startButton);
        }

        bool IsSeedInputFocused()
        {
            // Counts the field as focused when it is active and either in edit mode or the event
            // system's selected object.
            return seedInputField &&
                   seedInputField.gameObject.activeInHierarchy &&
                   (seedInputField.isFocused ||
                    EventSystem.current?.currentSelectedGameObject == seedInputField.gameObject);
        }

        /// <summary>
        /// Ends editing, then selects the first interactable choice among the preferred target, the
        /// start button and the random seed button. Nothing is selected when none of them can
        /// interact.
        /// </summary>
        void SelectSeedInputFallback(Selectable preferred)
        {
            if (!seedInputField)
            {
                return;
            }

            seedInputField.DeactivateInputField();

            GameObject fallback = preferred && preferred.IsInteractable()
                ? preferred.gameObject
                : startButton && startButton.IsInteractable()
                    ? startButton.gameObject
                    : randomSeedButton && randomSeedButton.IsInteractable()
                        ? randomSeedButton.gameObject
                        : null;

            if (fallback)
            {
                EventSystem.current?.SetSelectedGameObject(fallback);
            }
        }

        void HandleSeedHelp()
        {
            if (!randomSeedButton)
            {
                return;
            }

            DescriptionText.Show((RectTransform)randomSeedButton.transform,
                textConfig.UIHelpInfoTable.GetText("SeedHelp"), 400f, 24f);
        }

        static void HideSeedHelp()
        {
            DescriptionText.Hide();
        }

        POBButtonSelector GetRandomSeedSelector()
        {
            if (!randomSeedButton)
            {
                return null;
            }

            return randomSeedButton.GetComponent<POBButtonSelector>();
        }

        /// <summary>
        /// A resumed or repaired run keeps the raw input, which TryStartBlueprintEndless replaces
        /// with the saved seed. Every other case gets a seed that is known to decode.
        /// </summary>
        static string GetNewEndlessSeedOverride(string inputSeed, EndlessResumeDecision? resumeDecision)
        {
            if (resumeDecision.HasValue)
            {
                var kind = resumeDecision.Value.Kind;
                if (kind == EndlessResumeKind.ResumeNewEndlessCheckpoint ||
                    kind == EndlessResumeKind.RepairNewEndlessCheckpoint)
                {
                    return inputSeed;
                }
            }

            return NormalizeNewEndlessSeed(inputSeed);
        }

        /// <summary>
        /// A seed that decodes is kept as is; an empty, blank or undecodable seed is replaced by a
        /// new random one, and a warning is logged.
        /// </summary>
        static string NormalizeNewEndlessSeed(string seedOverride)
        {
            if (!string.IsNullOrWhiteSpace(seedOverride) && TALVOLIXSeedUtility.TryDecode(seedOverride, out uint _))
            {
                return seedOverride;
            }

            string generatedSeed = TALVOLIXSeedUtility.Encode(TALVOLIXSeedUtility.NewRandomSeed(), true);
            Debug.LogWarning($"[DifficultyPanel][NewEndless] Replaced invalid seed input '{seedOverride}' with generated seed '{generatedSeed}'.");
            return generatedSeed;
        }

        /// <summary>
        /// Continues when the decision says resume or repair, or when fresh is not forced and a
        /// blueprint save exists. A failed config health check clears session keys and refuses, and
        /// a checkpoint resume without its persisted save also refuses. A new run normalises the
        /// seed, passes the protected-slot check, builds the blueprint, applies Endless difficulty
        /// and creates the endless save before entering step 0.
        /// </summary>
        internal static async UniTask<bool> TryStartBlueprintEndless(
            string seedOverride = null,
            bool forceNew = false,
            EndlessResumeDecision? resumeDecision = null,
            EndlessSaveData persistedEndlessSave = null)
        {
            bool resumeCheckpoint = false;
            if (resumeDecision.HasValue)
            {
                var kind = resumeDecision.Value.Kind;
                resumeCheckpoint = kind == EndlessResumeKind.ResumeNewEndlessCheckpoint ||
                                   kind == EndlessResumeKind.RepairNewEndlessCheckpoint;
            }

            bool continueExisting = resumeCheckpoint || !forceNew && SaveUtilities.HasEndlessBlueprintSave();
            string seed = seedOverride;
            if (!EndlessConfigHealthCheck.Validate(ConfigInitSingleton<EndlessConfig>.Current, out var reasons))
            {
                Debug.LogError("[Endless][HealthCheck] EndlessConfig 校验失败，阻止进入新版无尽:\n" + EndlessConfigHealthCheck.FormatReasons(reasons));
                EndlessUtilities.SetCheckpointRestoreMode(false);
                POBRunAnalyticsTracker.EndPersistedRunBeforeClear(DALROVO.POBRunTerminationFact.Abandon("abandon_to_base"));
                SaveUtilities.ClearSessionKeysAndFlush();
                return false;
            }

            if (continueExisting)
            {
                if (resumeCheckpoint && persistedEndlessSave == null)
                {
                    return false;
                }

                // Continuing always uses the saved seed and cycle count, with the cycle count
                // taken from the decision when resuming a checkpoint.
                var endlessBPSave = SaveUtilities.LoadEndlessBlueprintSave();
                seed = endlessBPSave.saveSeed;
                EndlessCycleTracker.SetCycle(resumeCheckpoint ? resumeDecision.Value.CycleCount : endlessBPSave.endlessCycleCount);
                var restorePolicy = POBSceneManager.GetVariantRestorePolicy(endlessBPSave, true);
                if (!PersistentSingleton<POBSceneManager>.Instance.TryGetNewBlueprint(seed, 9999, null, true, restorePolicy))
                {
                    return false;
                }

                POBSceneManager.CurrentRunMode = GameRunMode.Endless;
                // A checkpoint resume restores from the endless save, and a plain continue
                // restores every key from the endless copy instead.
                if (resumeCheckpoint)
                {
                    EndlessUtilities.SetCheckpointRestoreMode(true);
                    EndlessUtilities.TryActivateLoadedEndlessSave(persistedEndlessSave);
                    EndlessUtilities.PrepareCheckpointRestore(PersistentSingleton<Player>.Instance.Core);
                }
                else
                {
                    SaveUtilities.RestoreAllKeysFromEndless();
                }

                SaveUtilities.FlushDirtyOnly();
                await WeaponDataProvider.PreloadSavedWeaponsForCurrentSlotAsync();
                await WeaponModDataProvider.PreloadSavedWeaponModsForCurrentSlotAsync();
                PersistentSingleton<POBSceneManager>.Instance.RestoreSelectedDoors(endlessBPSave.saveSelectedDoors, endlessBPSave.saveTotalRoomCount);
                PersistentSingleton<POBSceneManager>.Instance.ChangeRoom(
                    (LevelType)endlessBPSave.saveLevel,
                    endlessBPSave.saveRoomName,
                    endlessBPSave.saveLevelRoomCount,
                    endlessBPSave.saveTotalRoomCount,
                    null,
                    GameState.Wait,
                    false,
                    false,
                    true,
                    POBRunEntryAnalyticsContext.ForIntent(POBRunEntryIntent.Resume));
                LoadGameEvent.Trigger();
                LoadPlayerEvent.Trigger();
                return true;
            }

            seed = NormalizeNewEndlessSeed(seed);
            if (!EnsureProtectedSlotReadyForFreshBlueprint())
            {
                return false;
            }

            if (!PersistentSingleton<POBSceneManager>.Instance.TryGetNewBlueprint(seed, 9999, null, true,
                    DALROVO.Utilities.BlueprintVariantRestorePolicy.NewRun))
            {
                return false;
            }

            SaveDifficulty();
            PrepareFreshRunState(true);
            // Set after PrepareFreshRunState. AddDifficulty's new-system endless branch also sets
            // Endless, so the value is consistent either way.
            CurrentDifficultyType = DifficultyType.Endless;
            POBSceneManager.CurrentRunMode = GameRunMode.Endless;
            AddDifficulty();
            EndlessUtilities.CreateNewBlueprintEndlessSave(seed);
            GameProgressManager.ResetRoundProgressForNewRun(true);
            PersistentSingleton<POBSceneManager>.Instance.ChangeToStep(
                0,
                0,
                POBRunEntryAnalyticsContext.ForIntent(POBRunEntryIntent.Fresh));
            return true;
        }

        /// <summary>
        /// Seed navigation is polled every frame. The weekly texts refresh at most once per second
        /// of unscaled time, and only while weekly mode is shown and the panel is active.
        /// </summary>
        void Update()
        {
            HandleSeedInputFieldGamepadEscape();

            if (currentMode != ModeType.WeeklyChallenge ||
                !isActiveAndEnabled)
            {
                return;
            }

            _weeklyRefreshTimer -= Time.unscaledDeltaTime;
            if (_weeklyRefreshTimer > 0f)
            {
                return;
            }

            _weeklyRefreshTimer = WeeklyRefreshInterval;
            RefreshWeeklyChallengeInfo();
        }

        /// <summary>
        /// Rule and seed texts are rewritten on each call. The countdown text changes only when the
        /// whole-second value changes or the call is forced, and negative remaining time shows as
        /// zero.
        /// </summary>
        void RefreshWeeklyChallengeInfo(bool force = false)
        {
            var manager = MonoSingleton<DALROVO.Managers.WeeklyChallengeManager>.Instance;
            if (manager == null || !manager.IsReady)
            {
                return;
            }

            if (weeklyRulesText)
            {
                var lines = new List<string> { textConfig.UIContent.GetText("Weekly_Rules") };
                // The Tower track shows a single description in place of the rules heading and
                // list.
                if (selectedWeeklyTrack == DALROVO.Managers.WeeklyChallengeTrackType.Tower)
                {
                    lines.Clear();
                    lines.Add(textConfig.DifficultyDes.GetText("Weekly_Tower_Des"));
                }
                else
                {
                    foreach (var rule in manager.ActiveRules)
                    {
                        // A rule without a name key falls back to its rule type name, and a rule
                        // without a description gets a name-only line.
                        string name = string.IsNullOrEmpty(rule.NameKey) ? rule.RuleType.ToString() : textConfig.DifficultyName.GetText(rule.NameKey);
                        string description = string.IsNullOrEmpty(rule.DescriptionKey) ? string.Empty : textConfig.DifficultyDes.GetText(rule.DescriptionKey);
                        lines.Add(string.IsNullOrEmpty(description) ? "- " + name : "- " + name + " - " + description);
                    }
                }
                weeklyRulesText.SetText(string.Join("\n", lines), true);
            }

            if (weeklySeedText)
            {
                weeklySeedText.SetText(string.Format(textConfig.UIContent.GetText("Weekly_Seed"), manager.WeeklySeedString), true);
            }

            int totalSeconds = Mathf.Max(0, Mathf.FloorToInt((float)manager.TimeRemaining.TotalSeconds));
            if (!force && totalSeconds == lastWeeklyCountdownSeconds)
            {
                return;
            }

            lastWeeklyCountdownSeconds = totalSeconds;
            if (weeklyCountdownText)
            {
                weeklyCountdownText.SetText(string.Format(textConfig.UIContent.GetText("Weekly_TimeRemaining"), FormatCountdown(totalSeconds)), true);
            }
        }

        /// <summary>
        /// For example, 93784 seconds gives 1 day, 2 hours, 3 minutes and 4 seconds, formatted as
        /// "1d 02h03m04s"; 3725 seconds has no day part and gives "01h02m05s".
        /// </summary>
        static string FormatCountdown(int totalSeconds)
        {
            int days = totalSeconds / 86400;
            int hours = (totalSeconds % 86400) / 3600;
            int minutes = (totalSeconds % 3600) / 60;
            int seconds = totalSeconds % 60;
            return days > 0
                ? $"{days}d {hours:00}h{minutes:00}m{seconds:00}s"
                : $"{hours:00}h{minutes:00}m{seconds:00}s";
        }

        /// <summary>
        /// Reloads the slot data first so that the interactable state and badges match the save. A
        /// button exists only for types with default data, and it can be clicked up to one step
        /// above the highest finished difficulty; for example, after clearing Normal the next
        /// difficulty opens. Clicking the current difficulty does nothing.
        /// </summary>
        private void GenerateDefault()
        {
            ReloadDifficultyData();
            defaultInfos.Clear();
            foreach (DifficultyType type in Enum.GetValues(typeof(DifficultyType)))
            {
                if (difConfig.DefaultDifficultyData.ContainsKey(type))
                {
                    GameObject go = Instantiate(defaultButton, defaultContainer);
                    Button button = go.GetComponent<Button>();
                    button.interactable = type <= HighestFinishedDifficulty + 1;
                    button.onClick.AddListener(() =>
                    {
                        if (type != CurrentDifficultyType)
                        {
                            OnDifButtonClicked(type);
                        }
                    });
                   
                    POBButtonSelector buttonSelector = button.GetComponentInChildren<POBButtonSelector>();
                    buttonSelector.OnSelected += () => { HandleDifDes(type, (RectTransform)button.transform); };
                    buttonSelector.OnDeselected += () => { DescriptionText.Hide(); };
                    
                    Image badge = null;
                    if (clearedBadgeSprite)
                    {
                        // The badge ignores raycasts so that it never blocks clicks on the button
                        // beneath it.
                        var badgeObj = new GameObject("ClearedBadge",
                            typeof(RectTransform), typeof(UnityEngine.UI.Image));
                        badgeObj.transform.SetParent(go.transform, false);

                        badge = badgeObj.GetComponent<UnityEngine.UI.Image>();
                        badge.sprite = clearedBadgeSprite;
                        badge.color = badgeColor;
                        badge.raycastTarget = false;

                        RectTransform badgeRect = badgeObj.GetComponent<RectTransform>();
                        badgeRect.anchorMin = badgeRect.anchorMax = badgeAnchor;
                        badgeRect.pivot = badgeAnchor;
                        badgeRect.anchoredPosition = badgeOffset;
                        badgeRect.sizeDelta = badgeSize;

                        badge.gameObject.SetActive(ClearedDifficulties.Contains(type));
                    }

                    defaultInfos[type] = (button, go.GetComponentInChildren<TextMeshProUGUI>(), badge);
                }
            }

            SetDefaultDifObj(CurrentDifficultyType);
        }

        /// <summary>
        /// The live core's default data is swapped only when selection difficulty can apply, and
        /// the applied flag then follows whether anything is recorded. The selection marker moves
        /// either way.
        /// </summary>
        private void OnDifButtonClicked(DifficultyType type)
        {
            if (TryGetPlayerCore(out var core))
            {
                EnsureDifficultyDataForCurrentSlot();

                if (CanApplySelectionDifficulty &&
                    TryGetDefaultDifficultyData(CurrentDifficultyType, out var oldData))
                {
                    RemoveAppliedDifficultyData(core, oldData);
                }

                if (CanApplySelectionDifficulty)
                {
                    if (TryGetDefaultDifficultyData(type, out var newData))
                    {
                        AddAppliedDifficultyData(core, newData);
                    }
                }

                _difficultyApplied = _appliedDifficultyData.Count > 0;
            }

            SetDefaultDifObj(type);
        }

        /// <summary>
        /// An unconfigured type is normalised with a warning. When no button exists for the result,
        /// the lowest-ordered button is used. While selection difficulty is locked, every stack is
        /// reset, and the total is recomputed at the end.
        /// </summary>
        private void SetDefaultDifObj(DifficultyType type)
        {
            if (!TryNormalizeDefaultDifficultyType(type, out var normalizedType))
            {
                Debug.LogWarning($"[DifficultyPanel] Invalid default difficulty '{type}' was normalized to '{normalizedType}'.");
            }
            if (CanApplySelectionDifficulty)
            {
                CurrentDifficultyType = normalizedType;
            }
            if (!defaultInfos.TryGetValue(normalizedType, out var selected))
            {
                if (defaultInfos.Count == 0)
                {
                    return;
                }

                var fallback = defaultInfos.OrderBy(pair => pair.Key).First();
                if (CanApplySelectionDifficulty)
                {
                    CurrentDifficultyType = fallback.Key;
                }
                selected = fallback.Value;
            }
            MoveSelect(selectionObj.transform, selected.Item1.transform);
            RefreshSelectionInteractionState();

            if (!ActiveSelectionDif)
            {
                ResetSelection();
            }

            RecalculateTotalDifficulty();
        }

        void HandleDifDes(DifficultyType type, RectTransform element)
        {
            // Only called from buttons built for configured types, so the lookup into the default
            // data has an entry.
            var typeDes = textConfig.DifficultyDes.GetText(type.ToString(), textConfig.DesColor);
            var stepDes = defaultConfigs[type].StatModifiers.FormatModifierValue();
            DescriptionText.Show(element, typeDes + "\n" + stepDes);
        }

        /// <summary>
        /// Fails without side effects when the blueprint cannot be built from the seed; otherwise
        /// it follows the fresh-start order with Basic run mode.
        /// </summary>
        internal static bool TryStartBasicRun(string seedString)
        {
            if (!PersistentSingleton<POBSceneManager>.Instance.TryGetNewBlueprint(seedString, 99))
            {
                return false;
            }

            SaveDifficulty();
            PrepareFreshRunState(false);
            POBSceneManager.CurrentRunMode = GameRunMode.Basic;
            AddDifficulty();
            GameProgressManager.ResetRoundProgressForNewRun(true);
            PersistentSingleton<POBSceneManager>.Instance.ChangeToStep(
                0,
                0,
                POBRunEntryAnalyticsContext.ForIntent(POBRunEntryIntent.Fresh));
            return true;
        }

        /// <summary>
        /// False only when weekly mode is selected during a weekly run: Weekly with Weekly gives
        /// false, while Weekly with Basic or Basic with Weekly gives true.
        /// </summary>
        internal static bool ShouldPersistDefaultDifficultyOnExit(ModeType selectedMode, GameRunMode runMode)
        {
            return selectedMode != ModeType.WeeklyChallenge || runMode != GameRunMode.WeeklyChallenge;
        }

        /// <summary>
        /// The selection stacks are always stored, and the default difficulty is stored and flushed
        /// only when requested and configured. Otherwise only pending writes are flushed.
        /// </summary>
        static void SaveDifficulty(bool persistDefaultDifficulty = true)
        {
            SaveUtilities.AddPermKey(SaveUtilities.DifficultyKey, CurrentDifficultyInfo);
            if (persistDefaultDifficulty && TryNormalizeDefaultDifficultyType(CurrentDifficultyType, out DifficultyType normalizedType))
            {
                SaveUtilities.AddPermKeyAndFlush(SaveUtilities.DefaultDifficultyKey, normalizedType);
            }
            else
            {
                SaveUtilities.FlushDirtyOnly();
            }
        }

        /// <summary>
        /// Copies the given dictionary, so later edits by the caller do not change the current
        /// selection.
        /// </summary>
        public static void RestoreDifficulty(DifficultyType difficultyType, Dictionary<string, int> difficultyInfo)
        {
            CurrentDifficultyType = difficultyType;
            CurrentDifficultyInfo = new Dictionary<string, int>(difficultyInfo);
            RefreshCurrentDifficultyAmount();
        }

        /// <summary>
        /// Without a player core only the tracking is reset; otherwise the difficulty is removed
        /// and applied again from the restored values.
        /// </summary>
        public static void RestoreDifficultyAndReapply(DifficultyType difficultyType, Dictionary<string, int> difficultyInfo)
        {
            RestoreDifficulty(difficultyType, difficultyInfo);

            if (!TryGetPlayerCore(out var core))
            {
                _appliedDifficultyData.Clear();
                _difficultyApplied = false;
                return;
            }

            RemoveDifficulty();
            AddDifficulty();
        }

        /// <summary>
        /// Strips any abilities held by the old elements, empties the registry and destroys the
        /// container's children, then builds one element per non-null config in layout order,
        /// starting from the saved stack.
        /// </summary>
        private void Generate()
        {
            PruneDestroyedUiElements();
            foreach (var ui in uiElements.Values)
            {
                ui.RemoveAbilityIfActive();
            }
            ClearSelectionUiElements();
            container.DestroyChildObjects();
            CurrentDifficultyInfo = SaveUtilities.LoadPermKey(SaveUtilities.DifficultyKey, CurrentDifficultyInfo);

            var availableConfigs = configs;
            var sortedConfigs = SortAvailableConfigs(availableConfigs?.Values);
            // The sort already handles a null source, so the log only reports a missing dictionary
            // or null entries and generation continues.
            if (availableConfigs == null)
            {
                Debug.LogError("[DifficultyPanel] Difficulty config dictionary is unavailable; continuing without selectable difficulties.");
            }
            else if (sortedConfigs.Length != availableConfigs.Count)
            {
                Debug.LogError($"[DifficultyPanel] Ignored {availableConfigs.Count - sortedConfigs.Length} missing difficulty config reference(s); continuing with {sortedConfigs.Length} valid config(s).");
            }

            foreach (var config in sortedConfigs)
            {
                var ui = Instantiate(difficultyUI, container);
                ui.gameObject.SetActive(true);
                var currentStack = CurrentDifficultyInfo.GetValueOrDefault(config.name, 0);
                ui.SetData(this, config, currentStack);
                uiElements.Add(config, ui);
            }
        }

        /// <summary>
        /// Inside an endless context the save's snapshot stacks are used and CurrentDifficultyInfo
        /// is left as it is; otherwise the saved selection replaces it. Each element drops its
        /// ability before taking the absolute stack, and the total is recomputed after.
        /// </summary>
        private static void LoadSelection()
        {
            EnsureDifficultyDataForCurrentSlot();
            PruneDestroyedUiElements();

            Dictionary<string, int> difficultyData;
            if (ShouldUseEndlessSnapshotDifficulty())
            {
                difficultyData = EndlessUtilities.CurrentEndlessSave.snapshotDifficultyInfo;
            }
            else
            {
                difficultyData = SaveUtilities.LoadPermKey(SaveUtilities.DifficultyKey, CurrentDifficultyInfo);
                CurrentDifficultyInfo = difficultyData;
            }
            foreach (var pair in uiElements)
            {
                var currentStack = difficultyData.GetValueOrDefault(pair.Key.name, 0);
                pair.Value.RemoveAbilityIfActive();
                pair.Value.SetStacksAbsolute(currentStack);
            }

            RefreshCurrentDifficultyAmount();
        }

        private static void ResetSelection()
        {
            PruneDestroyedUiElements();
            foreach (var ui in uiElements.Values)
            {
                ui.Reset();
            }
        }

        private static void SelectAllSelection()
        {
            PruneDestroyedUiElements();
            foreach (var ui in uiElements.Values)
            {
                ui.SetToMax();
            }
        }

        /// <summary>
        /// Raised by any selection element; it stores the new stack under the config name and
        /// refreshes the total.
        /// </summary>
        private void HandleChange(string configName, int newStack)
        {
            CurrentDifficultyInfo[configName] = newStack;
            RecalculateTotalDifficulty();
        }

        private void RecalculateTotalDifficulty()
        {
            RefreshCurrentDifficultyAmount();

            if (difficultyAmountText)
            {
                difficultyAmountText.text = LocalizationUtilities.GetDifficultyInfo();
            }

            if (lockText)
            {
                lockText.text = LocalizationUtilities.GetSelectionDifficultyUnlock();
            }
        }

        /// <summary>
        /// Adds the DifficultyAmount of level stack-1 for each known config. Stacks of {A:2, B:0,
        /// C:5} where C has only three levels count only A's second level. The total stays zero
        /// whenever selection difficulty cannot apply.
        /// </summary>
        static void RefreshCurrentDifficultyAmount()
        {
            CurrentDifficultyAmount = 0;
            if (!CanApplySelectionDifficulty)
            {
                return;
            }

            var availableConfigs = difConfig?.DifficultyData;
            if (availableConfigs == null)
            {
                return;
            }

            foreach (var configName in CurrentDifficultyInfo.Keys)
            {
                var config = availableConfigs.Values.FirstOrDefault(c => c != null && c.name == configName);
                if (config == null)
                {
                    continue;
                }

                int stack = CurrentDifficultyInfo[configName];
                if (stack <= 0 || config.DifficultyData == null || stack > config.DifficultyData.Length)
                {
                    continue;
                }

                var data = config.DifficultyData[stack - 1];
                if (data == null)
                {
                    continue;
                }

                CurrentDifficultyAmount += data.DifficultyAmount;
            }
        }

        /// <summary>
        /// In new-system endless every selection button is disabled and the controls are hidden.
        /// Otherwise each button, reset and select-all follow ActiveSelectionDif, and the lock
        /// object shows only while selection is still locked.
        /// </summary>
        private void RefreshSelectionInteractionState()
        {
            PruneDestroyedUiElements();

            if (IsNewEndlessMode(currentMode))
            {
                ApplyDifficultySelectionVisibility(currentMode);
                foreach (var ui in uiElements.Values)
                {
                    ui.Button.interactable = false;
                }

                if (difficultyAmountText)
                {
                    difficultyAmountText.text = LocalizationUtilities.GetDifficultyInfo();
                }

                if (lockText)
                {
                    lockText.text = LocalizationUtilities.GetSelectionDifficultyUnlock();
                }

                return;
            }

            foreach (var ui in uiElements.Values)
            {
                ui.Button.interactable = ActiveSelectionDif;
            }

            resetButton.interactable = ActiveSelectionDif;
            selectAllButton.interactable = ActiveSelectionDif;

            if (selectionDifficultyObj)
            {
                selectionDifficultyObj.gameObject.SetActive(!ActiveSelectionDif);
            }

            if (difficultyAmountText)
            {
                difficultyAmountText.text = LocalizationUtilities.GetDifficultyInfo();
            }


            if (lockText)
            {
                lockText.text = LocalizationUtilities.GetSelectionDifficultyUnlock();
            }
        }

        /// <summary>
        /// Loads the slot's highest, default, selection and cleared values together.
        /// loadedSlotIndex is set only when a slot was actually read, so otherwise the next check
        /// reloads again.
        /// </summary>
        static void ReloadDifficultyData()
        {
            bool hasLoadedSlot;
            var snapshot = SaveUtilities.ReadDifficultyStateForCurrentSlot(difConfig, out hasLoadedSlot);
            HighestFinishedDifficulty = snapshot.Highest;
            CurrentDifficultyType = snapshot.Default;
            CurrentDifficultyInfo = snapshot.Selection;
            ClearedDifficulties = snapshot.Cleared;
            LoadSelectionDifficulties();
            ClearedWeaponSeries = new HashSet<WeaponSeries>(
                SaveUtilities.LoadPermKey(SaveUtilities.ClearedWeaponSeriesKey, new List<WeaponSeries>()) ??
                new List<WeaponSeries>());
            loadedSlotIndex = hasLoadedSlot ? SaveUtilities.CurrentSlotIndex : -1;
        }

        /// <summary>
        /// Reapplies the one-step-above-highest rule to the default buttons, then syncs the
        /// selection elements and the default marker with the loaded state.
        /// </summary>
        private void RefreshUIIfNeeded()
        {
            foreach (var pair in defaultInfos)
            {
                pair.Value.Item1.interactable = pair.Key <= HighestFinishedDifficulty + 1;
            }

            RefreshSelectionUI();
            RefreshSelectionDifficultyUI();
            SetDefaultDifObj(CurrentDifficultyType);
        }

        /// <summary>
        /// Rebuilds every element when the registry no longer matches the config set, for example
        /// after elements were destroyed; otherwise it only resets each element's stack from the
        /// save.
        /// </summary>
        private void RefreshSelectionUI()
        {
            CurrentDifficultyInfo = SaveUtilities.LoadPermKey(SaveUtilities.DifficultyKey, CurrentDifficultyInfo);
            PruneDestroyedUiElements();

            var sortedConfigs = SortAvailableConfigs(configs?.Values);
            if (uiElements.Count != sortedConfigs.Length || !sortedConfigs.All(c => uiElements.ContainsKey(c)))
            {
                Generate();
                return;
            }

            foreach (var config in sortedConfigs)
            {
                if (uiElements.TryGetValue(config, out var ui))
                {
                    int currentStack = CurrentDifficultyInfo.GetValueOrDefault(config.name, 0);
                    ui.SetStacksAbsolute(currentStack);
                }
            }
        }

        static void ClearSelectionUiElements()
        {
            uiElements.Clear();
            destroyedUiElementKeys.Clear();
        }

        /// <summary>
        /// A null source gives an empty array. Null configs are dropped, and OrderBy keeps the
        /// input order for equal LayoutID values.
        /// </summary>
        internal static DALROVO.Item.DifficultyConfig[] SortAvailableConfigs(
            IEnumerable<DALROVO.Item.DifficultyConfig> availableConfigs)
        {
            return availableConfigs?
                .Where(config => config != null)
                .OrderBy(config => config.LayoutID)
                .ToArray()
                ?? Array.Empty<DALROVO.Item.DifficultyConfig>();
        }

        /// <summary>
        /// Destroyed Unity objects test false, so those entries are collected first and removed
        /// afterwards, since the dictionary cannot change while it is being enumerated.
        /// </summary>
        static void PruneDestroyedUiElements()
        {
            destroyedUiElementKeys.Clear();
            foreach (var pair in uiElements)
            {
                if (!pair.Value)
                {
                    pair.Value?.RemoveAbilityIfActive();
                    destroyedUiElementKeys.Add(pair.Key);
                }
            }

            foreach (var key in destroyedUiElementKeys)
            {
                uiElements.Remove(key);
            }

            destroyedUiElementKeys.Clear();
        }

        /// <summary>
        /// -1 means no slot's difficulty data is loaded, which makes
        /// EnsureDifficultyDataForCurrentSlot reload.
        /// </summary>
        private static int loadedSlotIndex = -1;

        /// <summary>
        /// Reloads only when forced or when the active slot differs from the one last loaded.
        /// </summary>
        internal static void EnsureDifficultyDataForCurrentSlot(bool force = false)
        {
            if (!force && loadedSlotIndex == SaveUtilities.CurrentSlotIndex)
            {
                return;
            }

            ReloadDifficultyData();
        }

        /// <summary>
        /// Returns false with null data when the config or its default table is missing.
        /// </summary>
        static bool TryGetDefaultDifficultyData(
            DifficultyType type,
            out DALROVO.Item.DifficultyDataSO data)
        {
            data = null;
            var availableDefaults = difConfig?.DefaultDifficultyData;
            return availableDefaults != null && availableDefaults.TryGetValue(type, out data);
        }

        static bool IsConfiguredDefaultDifficulty(DifficultyType type)
        {
            return TryGetDefaultDifficultyData(type, out _);
        }

        /// <summary>
        /// Returns true only when the given type itself has default data. Otherwise it falls back
        /// to the saved default if that differs and is configured, then to Normal, then to the
        /// lowest configured type, and finally to Normal with no data. For example, an unconfigured
        /// type with a configured saved Hard gives Hard and false.
        /// </summary>
        static bool TryNormalizeDefaultDifficultyType(
            DifficultyType type,
            out DifficultyType normalizedType)
        {
            if (IsConfiguredDefaultDifficulty(type))
            {
                normalizedType = type;
                return true;
            }

            var savedType = SaveUtilities.LoadPermKey(
                SaveUtilities.DefaultDifficultyKey,
                DifficultyType.Normal);
            if (!EqualityComparer<DifficultyType>.Default.Equals(savedType, type) &&
                IsConfiguredDefaultDifficulty(savedType))
            {
                normalizedType = savedType;
                return false;
            }

            if (IsConfiguredDefaultDifficulty(DifficultyType.Normal))
            {
                normalizedType = DifficultyType.Normal;
                return false;
            }

            var availableDefaults = difConfig?.DefaultDifficultyData;
            if (availableDefaults != null && availableDefaults.Count > 0)
            {
                normalizedType = availableDefaults.Keys.OrderBy(defaultType => defaultType).First();
                return false;
            }

            normalizedType = DifficultyType.Normal;
            return false;
        }

        /// <summary>
        /// Decides whether AddDifficulty and LoadSelection read the endless save's frozen
        /// difficulty instead of the menu choice.
        /// </summary>
        static bool ShouldUseEndlessSnapshotDifficulty()
        {
            return EndlessUtilities.IsInEndlessContext;
        }

        /// <summary>
        /// The sets are converted to lists before being stored under the cleared-selection key, and
        /// the write is flushed.
        /// </summary>
        static void SaveSelectionDifficulties()
        {
            var serializable = new Dictionary<string, List<int>>();
            foreach (var pair in ClearedSelectionDifficulties)
            {
                serializable[pair.Key] = new List<int>(pair.Value);
            }

            SaveUtilities.AddPermKeyAndFlush(SaveUtilities.ClearedSelectionDifficultiesKey, serializable);
        }

        /// <summary>
        /// Clears and refills the existing set in place, whereas OnSlotDeleted replaces the
        /// dictionary.
        /// </summary>
        static void LoadSelectionDifficulties()
        {
            var serializable = SaveUtilities.LoadPermKey(SaveUtilities.ClearedSelectionDifficultiesKey,
                new Dictionary<string, List<int>>());
            ClearedSelectionDifficulties.Clear();
            foreach (var pair in serializable)
            {
                ClearedSelectionDifficulties[pair.Key] = new HashSet<int>(pair.Value);
            }
        }

        /// <summary>
        /// A stack of zero or below is never treated as cleared, nor is a config with no cleared
        /// levels.
        /// </summary>
        public static bool IsSelectionDifficultyCleared(string configName, int stack)
        {
            if (stack <= 0)
            {
                return false;
            }

            return ClearedSelectionDifficulties.TryGetValue(configName, out var levels)
                ? levels.Contains(stack)
                : false;
        }

        public static bool IsWeaponSeriesCleared(WeaponSeries series)
        {
            return ClearedWeaponSeries.Contains(series);
        }
    }
}
