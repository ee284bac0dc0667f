using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.Extraction;
using DALROVO.Managers;
using DALROVO.Projectiles;
using DALROVO.POBUtilities;
using DALROVO.Utilities;
using BlueprintV2 = DALROVO.Utilities.BlueprintV2;
using PixelCrushers.DialogueSystem;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;
using UnityEngine.SceneManagement;
using System.Linq;
using System;
using System.Threading.Tasks;
using TMPro;
using UnityEngine.UI;
using TimeSpan = System.TimeSpan;
using TALVOLIX;

namespace DALROVO
{
    /// <summary>
    /// The class survives scene loads through PersistentSingleton. Room and run state is static, so
    /// helpers such as TryGetOutgoingBlueprintStep work without going through Instance. The
    /// properties that read instance fields return zero or None defaults when no instance exists.
    /// </summary>
    public class POBSceneManager : PersistentSingleton<POBSceneManager>
    {
        /// <summary>
        /// canvas is the outer object that is switched on for the duration of a loading cover.
        /// loadingCanvas is the CanvasGroup whose alpha is tweened from 0 to 1 and back, and whose
        /// blocksRaycasts is cleared once the cover fades out. anim plays a random transition clip
        /// chosen by room type.
        /// </summary>
        [SerializeField] private Canvas canvas;
        [SerializeField] private CanvasGroup loadingCanvas;
        [SerializeField] private TextMeshProUGUI tipsText;
        [SerializeField] private Animator anim;
        /// <summary>
        /// IsCurrentRoomTransition compares against this value. ChangeToStartScene,
        /// CancelExtractionRouteTransitionForSlotLifecycle and every ChangeRoom bump it. The weekly
        /// tower resume also captures it around an await, so it can tell whether another transition
        /// started in the meantime.
        /// </summary>
        private int roomTransitionVersion;
        /// <summary>
        /// roomTransitionVisualVersion counts BeginRoomTransitionVisuals calls, and the stage moves
        /// from Active to Ended at most once per visual version.
        /// roomTransitionVisualTransitionVersion records which room transition opened the current
        /// visuals, so listeners reading the snapshot can match the two.
        /// </summary>
        private int roomTransitionVisualVersion;
        private int roomTransitionVisualTransitionVersion;
        private RoomTransitionVisualStage roomTransitionVisualStage;
        /// <summary>
        /// Raised by BeginExtractionRouteTransitionTicket and
        /// InvalidateExtractionRouteTransitionTicket. A route completion callback only acts while
        /// the ticket it captured still equals this value.
        /// </summary>
        private int extractionRouteTransitionTicket;
        /// <summary>
        /// The early cover shown before a run starts. When the active flag is set and the canvas is
        /// visible, EnterRoomAsync takes over that cover at full alpha instead of fading in a new
        /// one.
        /// </summary>
        private Tween runStartLoadingFeedbackTween;
        private bool runStartLoadingFeedbackActive;
        /// <summary>
        /// Set only by TryPrepareExtractionResume. StartGameAfterSlotPreparedAsync reads it once,
        /// clears it, and passes it to ChangeRoom as the analytics entry context.
        /// </summary>
        private POBRunEntryAnalyticsContext preparedExtractionResumeAnalyticsEntryContext;
        private const float RunStartLoadingFeedbackFadeDuration = 0.15f;
        /// <summary>
        /// Cached from the first start-screen room that is spawned and reused on later returns to
        /// the start screen, without looking it up again.
        /// </summary>
        private SpineSimpleSwitcher skeletonAnimController;
        /// <summary>
        /// These three statics form a shared cache for the teleport effect. The prefab is the fast
        /// path. The handle is kept so the loaded Addressables asset stays referenced. The lazy
        /// task lets callers that arrive during a load share one load.
        /// </summary>
        private static GameObject teleportEffectPrefab;
        private static AsyncOperationHandle<GameObject> teleportEffectHandle;
        private static Cysharp.Threading.Tasks.AsyncLazy<GameObject> teleportEffectLoadTask;
        /// <summary>
        /// 单调递增的房间转场版本号。转场协程捕获启动时的值；
        /// 返回场景/重置转场视觉时递增它——使正从旧房间异步转场
        /// 的协程失效，绝不能把动画/场景 UI 留给已进入的新房间。
        /// </summary>
        public static int CurrentRoomTransitionVersion =>
            Instance ? Instance.roomTransitionVersion : 0;

        /// <summary>
        /// totalRoomCount is also the blueprint step index. The step whose doors lead out of the
        /// current room is GetStep(totalRoomCount), and the step the current room belongs to is
        /// GetStep(totalRoomCount - 1).
        /// </summary>
        private static int totalRoomCount;
        private static int levelRoomCount;
        private static LevelType currentLevel;
        private static Room currentRoom;
        private static string currentRoomName;
        public static RoomType CurrentRoomType { get; private set; }
        /// <summary>
        /// True when the room was entered through a door that EndlessUtilities marks as a cycle
        /// boundary in new-system Endless. ChangeRoom reads the old value before overwriting it, so
        /// it can count a completed cycle.
        /// </summary>
        private static bool currentRoomIsEndlessCycleBoundary;
        public static RoomTransitionVisualSnapshot CurrentRoomTransitionVisualSnapshot =>
            Instance
                ? new RoomTransitionVisualSnapshot(
                    Instance.roomTransitionVisualTransitionVersion,
                    Instance.roomTransitionVisualVersion,
                    Instance.roomTransitionVisualStage)
                : new RoomTransitionVisualSnapshot(
                    0,
                    0,
                    RoomTransitionVisualStage.None);
        /// <summary>
        /// Maps a step index to the door chosen at that step. UpdateBlueprint and the save snapshot
        /// trim it to at most two keys: the current room's step and the outgoing step.
        /// </summary>
        private Dictionary<int, DoorInfo> selectedDoors = new();
        private static LevelConfig levelConfig => ConfigLoadSingleton<LevelConfig>.Current;
        private static GameRunMode currentRunMode;
        public static GameRunMode CurrentRunMode
        {
            get => currentRunMode;
            // Only Basic, Endless and WeeklyChallenge keep the competitive context. Setting None,
            // Extraction, Tutorial or any other mode clears it, so every reset to None in this
            // class also drops it.
            set
            {
                currentRunMode = value;
                if (value != GameRunMode.Basic
                    && value != GameRunMode.Endless
                    && value != GameRunMode.WeeklyChallenge)
                    CompetitiveRunContext.Clear();
            }
        }
        private static SceneConfig sceneConfig => ConfigInitSingleton<SceneConfig>.Current;
        private static string baseRoom => levelConfig.StartRooms[LevelType.BaseShip];
        private static LoadAssets loadAssets => ConfigLoadSingleton<LoadAssets>.Current;
        /// <summary>
        /// 编辑器专用调试入口生成的房间处于活跃状态。现有编辑器入口会切换真实关卡数据；
        /// 保存入口必须忽略该状态，防止调试探索被写回玩家存档。
        /// </summary>
        private static bool isEditorDebugRoomActive;
        private static Blueprint currentBlueprint;
        private static string currentSeed;
        private LevelSaveData currentSave = new();
        public static int TotalRoomCount => totalRoomCount;
        public static int LevelRoomCount => levelRoomCount;
        public static LevelType CurrentLevel => currentLevel;
        public static Room CurrentRoom => currentRoom;
        public static string CurrentRoomName => currentRoomName;
        public static bool CurrentRoomIsEndlessCycleBoundary => currentRoomIsEndlessCycleBoundary;
        public static string CurrentSeed => currentSeed;
        public static event Action<CoreSystem.Core> OnExitRoomWithCore;
        public static event Action OnExitRoom;
        public static event Action<LevelType, RoomConfig, int, string> OnBeforeEnterRoom;
        public static event Action<int> OnRoomTransitionVisualsStarted;
        public static event Action<int> OnRoomTransitionVisualsEnded;
        public static event Action OnEnterRoomRemoveBuff;
        public static event Action OnInitRoom;
        public static event Action<Room> OnPrepareRoomActivation;
        public static event Action<RoomTransitionCommitSignal> OnRoomTransitionCommitted;
        public static event Action<LevelType, RoomConfig, int, string> OnRoomPresentationEnter;
        public static event Action<LevelType, RoomConfig, int, string> OnAfterEnterRoom;
        public static event Action OnAfterGameplayCameraRestored;
        /// <summary>
        /// Every enable starts with the cover hidden and empty. Restart and save requests come in
        /// through BaseEvent; OnDisable hides the early cover and unregisters both handlers.
        /// </summary>
        private void OnEnable()
        {
            loadingCanvas.alpha = 0;
            canvas.gameObject.SetActive(false);
            tipsText.SetText(string.Empty);
            BaseEvent<RestartGameEvent>.Register(HandleRestartGame);
            BaseEvent<SaveGameEvent>.Register(SaveGame);
        }

        private void OnDisable()
        {
            HideRunStartLoadingFeedback();
            BaseEvent<RestartGameEvent>.Unregister(HandleRestartGame);
            BaseEvent<SaveGameEvent>.Unregister(SaveGame);
        }

        /// <summary>
        /// This is the outgoing step, not the current room's step. It is passed to
        /// RoomUtility.CheckRoomsAndDoors so the new room's doors are set up from the step they
        /// lead to.
        /// </summary>
        public RoomStep GetCurrentStep()
        {
            return TryGetOutgoingBlueprintStep(out var step) ? step : null;
        }

        /// <summary>
        /// Endless and End rooms have no outgoing blueprint step, so they report false. For
        /// example, with totalRoomCount 3 this returns step 3, while TryGetCurrentRoomBlueprintStep
        /// returns step 2.
        /// </summary>
        public static bool TryGetOutgoingBlueprintStep(out RoomStep step)
        {
            step = null;
            var type = CurrentRoomType;
            if (type is RoomType.EndlessRoom or RoomType.EndRoom)
                return false;
            step = currentBlueprint?.GetStep(totalRoomCount);
            return step != null;
        }

        /// <summary>
        /// Only End rooms are excluded here, so an Endless room can still resolve its own step.
        /// When totalRoomCount is 0, the index is -1 and the result depends on how the blueprint's
        /// GetStep handles it.
        /// </summary>
        public static bool TryGetCurrentRoomBlueprintStep(out RoomStep step)
        {
            step = null;
            if (CurrentRoomType == RoomType.EndRoom)
                return false;
            step = currentBlueprint?.GetStep(totalRoomCount - 1);
            return step != null;
        }

        public static bool TryGetBlueprintStep(int stepIndex, out RoomStep step)
        {
            step = currentBlueprint?.GetStep(stepIndex);
            return step != null;
        }

        /// <summary>
        /// 战区 wave 周期：当前 Step 所在循环的房间数（无尽用）。
        /// 无尽未开系统/现行模式 → 退回 TotalRoomCount。
        /// 缺当前 Step 时仅告警并退回 TotalRoomCount。
        /// </summary>
        public static int GetSpawnWindowRoomCount()
        {
            // With a Step whose StepInCycle is 4, the wave window is 4 rooms. A missing Step or a
            // StepInCycle of 0 falls back to TotalRoomCount.
            if (!EndlessSystemSwitch.UseNewSystem
                || CurrentRunMode != GameRunMode.Endless)
                return TotalRoomCount;

            if (TryGetCurrentRoomBlueprintStep(out var step)
                && step.StepInCycle > 0)
                return step.StepInCycle;

            Debug.LogWarning($"[Endless][SpawnWindow] 当前 Step 缺失，回退使用 TotalRoomCount={TotalRoomCount}。Room={CurrentRoomName}, Type={CurrentRoomType}");
            return TotalRoomCount;
        }

        /// <summary>
        /// Accepts two input kinds: a shared run code, detected by its prefix after leading
        /// whitespace, or a plain seed that TALVOLIXSeedUtility can decode. Anything else shows the
        /// SeedNull alert and returns false. Variant overrides keyed by level are converted to
        /// blueprint coordinates before generation.
        /// </summary>
        public bool TryGetNewBlueprint(string seedString,int maxSteps = 99,Dictionary<LevelType, string> variantOverrides = null
            ,bool isEndless = false, BlueprintVariantRestorePolicy variantPolicy = BlueprintVariantRestorePolicy.NewRun)
        {
            var isSharedRunCode = seedString != null && seedString.TrimStart().StartsWith("BR2-", StringComparison.Ordinal);
            BlueprintV2.SharedRunCodePayload payload;
            if (isSharedRunCode)
            {
                if (!BlueprintV2.SharedRunCodeCodec.TryDecode(seedString, out payload, out var error))
                {
                    Debug.LogWarning($"[Blueprint][BP2] Shared code rejected: {error}");
                    LocalizationUtilities.ShowAlertFromUITable("SeedNull");
                    return false;
                }
            }
            else if (TALVOLIX.TALVOLIXSeedUtility.TryDecode(seedString, out var rawSeed))
            {
                payload = new BlueprintV2.SharedRunCodePayload
                {
                    CodecVersion = 1,
                    RawSeed = rawSeed,
                    AlgorithmId = "pob.blueprint",
                    AlgorithmVersion = 2,
                    ProfileId = isEndless ? "endless" : "basic",
                    ProfileVersion = SeasonManager.Instance?.CurrentSeason?.ProfileVersion ?? 2,
                    RulesetRevision = isEndless ? "endless-rules-v2" : "speedrun-rules-v2",
                };
            }
            else
            {
                LocalizationUtilities.ShowAlertFromUITable("SeedNull");
                return false;
            }

            // Only shared codes are checked here, because a payload built from a plain seed
            // already uses the expected profile. A shared code whose profile is "weekly" fails
            // this check whether or not the run is endless.
            if (isSharedRunCode && !IsSharedRunProfileAllowed(payload.ProfileId, isEndless))
            {
                var expected = isEndless ? "endless" : "basic";
                Debug.LogWarning($"[Blueprint][BP2] Shared code profile mismatch: expected='{expected}', actual='{payload.ProfileId}'.");
                LocalizationUtilities.ShowAlertFromUITable("SeedNull");
                return false;
            }

            // For example, with RestoreLegacyNoVariants the saved overrides are dropped and
            // generation runs Automatic, while RestoreSavedChoices with at least one override runs
            // Explicit.
            var options = ResolveVariantRestoreOptions(variantOverrides, variantPolicy);
            var v2Overrides = new Dictionary<BlueprintV2.VariantSelectionCoordinate, string>();
            if (options.variantOverrides != null)
            {
                // Every level override becomes a coordinate built from the level and fixed values,
                // so each level can hold at most one override.
                foreach (var item in options.variantOverrides)
                    v2Overrides[new BlueprintV2.VariantSelectionCoordinate(-1, item.Key, 0, 0)] = item.Value;
            }

            // Explicit is used when restoreVariantSelections is true or when at least one override
            // is left. Otherwise generation is Automatic and picks variants itself.
            var result = GenerateBlueprint(
                payload,
                maxSteps,
                options.restoreVariantSelections == true
                    ? BlueprintV2.BlueprintVariantPolicy.Explicit
                    : v2Overrides.Count > 0
                        ? BlueprintV2.BlueprintVariantPolicy.Explicit
                        : BlueprintV2.BlueprintVariantPolicy.Automatic,
                null,
                v2Overrides);
            // A failure is only logged here. The blueprint, seed and selected doors keep their
            // previous values, because GenerateBlueprint changes them only after success.
            if (!result.Success)
                Debug.LogError($"[Blueprint][BP2] Generation failed: {result.Error?.Code} {result.Error?.Context} {result.Error?.Message}");
            return result.Success;
        }

        internal static bool IsSharedRunProfileAllowed(string profileId, bool isEndless)
        {
            // The comparison is exact and ordinal. An empty or differently cased profile id is
            // rejected.
            return StringComparer.Ordinal.Equals(profileId, isEndless ? "endless" : "basic");
        }

        /// <summary>
        /// Used by callers that already have a payload, such as migration from an older run. No
        /// variant overrides are passed; the migration prefix decides the migration and eligibility
        /// fields below.
        /// </summary>
        public BlueprintV2.BlueprintGenerationResult TryGetNewBlueprint(BlueprintV2.SharedRunCodePayload payload,
            int maxSteps, BlueprintV2.BlueprintVariantPolicy variantPolicy,
            BlueprintV2.LegacyRunPrefix migrationPrefix)
        {
            return GenerateBlueprint(payload, maxSteps, variantPolicy, migrationPrefix,
                new Dictionary<BlueprintV2.VariantSelectionCoordinate, string>());
        }
        /// <summary>
        /// Checks the payload and the configs, bounds the step count, works out the run mode from
        /// the profile id, builds a content snapshot and request, generates, and then activates the
        /// competitive run. Shared state changes only after generation and activation both succeed.
        /// </summary>
        private BlueprintV2.BlueprintGenerationResult GenerateBlueprint(
            BlueprintV2.SharedRunCodePayload payload,
            int maxSteps,
            BlueprintV2.BlueprintVariantPolicy variantPolicy,
            BlueprintV2.LegacyRunPrefix migrationPrefix,
            IReadOnlyDictionary<BlueprintV2.VariantSelectionCoordinate, string> variantOverrides)
        {
            if (payload == null)
                return BlueprintV2.BlueprintGenerationResult.Failure(BlueprintV2.BlueprintGenerationErrorCode.InvalidRequest, "sharedRunCode", "Shared run payload is required.");
            var endlessConfig = ConfigInitSingleton<EndlessConfig>.Current;
            if (levelConfig == null || endlessConfig == null)
                return BlueprintV2.BlueprintGenerationResult.Failure(BlueprintV2.BlueprintGenerationErrorCode.InvalidRequest, "content", "LevelConfig and EndlessConfig must be initialized before generation.");
            // A non-positive maxSteps means 99. In a demo build the limit is lowered to the demo's
            // MaxStep; for example, maxSteps 0 with MaxStep 10 gives 10.
            var boundedSteps = maxSteps > 0 ? maxSteps : 99;
            // DD03: cap Demo chains by steps (maxStep field).
            if (DemoBuildConfig.IsDemo && DemoBuildConfig.Instance != null)
            {
                boundedSteps = Mathf.Min(boundedSteps, DemoBuildConfig.Instance.MaxStep);
            }
            // An empty profile id is treated as "basic". An unknown id maps to the Basic run mode,
            // but the original string is still written into Identity.ProfileId.
            var profileId = string.IsNullOrEmpty(payload.ProfileId) ? "basic" : payload.ProfileId;
            var runMode = profileId == "endless" ? GameRunMode.Endless
                : profileId == "weekly" ? GameRunMode.WeeklyChallenge
                : GameRunMode.Basic;
            // Weekly payloads are checked against the live weekly manager before any generation
            // work. A non-null message is turned into an InvalidRequest failure whose context is
            // weeklyGate.
            if (runMode == GameRunMode.WeeklyChallenge)
            {
                var weeklyGateError = ValidateWeeklyGenerationPayload(payload);
                if (weeklyGateError != null)
                    return BlueprintV2.BlueprintGenerationResult.Failure(
                        BlueprintV2.BlueprintGenerationErrorCode.InvalidRequest,
                        "weeklyGate",
                        weeklyGateError);
            }
            // The content revision is computed from the current configs. A payload that carries
            // its own revision wins, so a shared code records the revision it was made against.
            var snapshot = BlueprintV2.BlueprintContentSnapshotBuilder.Build(levelConfig, endlessConfig, payload.SelectedWeeklyRules);
            var contentRevision = BlueprintV2.BlueprintFingerprint.ComputeContentRevision(snapshot);
            var effectiveContentRevision = string.IsNullOrEmpty(payload.ContentRevision)
                ? contentRevision
                : payload.ContentRevision;
            // RunId is a new GUID on every call, so generating twice from the same seed gives two
            // different run ids. Missing algorithm fields fall back to "pob.blueprint", version 2
            // and profile version 1.
            var req = new BlueprintV2.BlueprintGenerationRequest
            {
                Descriptor = new BlueprintV2.RunGenerationDescriptor
                {
                    RunId = Guid.NewGuid().ToString("N"),
                    RunMode = runMode,
                    RawSeed = payload.RawSeed,
                    MaxSteps = boundedSteps,
                    Identity = new BlueprintV2.BlueprintGenerationIdentity
                    {
                        AlgorithmId = string.IsNullOrEmpty(payload.AlgorithmId) ? "pob.blueprint" : payload.AlgorithmId,
                        AlgorithmVersion = payload.AlgorithmVersion > 0 ? payload.AlgorithmVersion : 2,
                        ContentSetId = snapshot.ContentSetId,
                        ContentRevision = effectiveContentRevision,
                        ProfileId = profileId,
                        ProfileVersion = payload.ProfileVersion > 0 ? payload.ProfileVersion : 1,
                        RulesetRevision = payload.RulesetRevision ?? string.Empty,
                    },
                    Migration = migrationPrefix == null ? BlueprintV2.MigrationKind.None : BlueprintV2.MigrationKind.LegacyV1,
                    Eligibility = migrationPrefix == null ? BlueprintV2.CompetitiveEligibility.Eligible : BlueprintV2.CompetitiveEligibility.LegacyMigrated,
                    EligibilityRevision = migrationPrefix == null ? 0 : 1,
                },
                MaxSteps = boundedSteps,
                VariantPolicy = variantPolicy,
                VariantOverrides = variantOverrides,
                EndlessProfile = runMode == GameRunMode.Endless
                    ? new BlueprintV2.BlueprintEndlessProfile(true, 0)
                    : null,
                SelectedWeeklyRules = payload.SelectedWeeklyRules,
                MigrationPrefix = migrationPrefix,
            };
            var generatedResult = BlueprintFactory.Generate(req, snapshot);
            if (!generatedResult.Success)
                return generatedResult;
            // A blueprint that generated correctly but that the competitive bootstrap rejects is
            // reported as an InvariantViolation, and the current blueprint is left untouched.
            if (!CompetitiveRunBootstrap.TryActivate(generatedResult, out var bootstrapError))
                return BlueprintV2.BlueprintGenerationResult.Failure(
                    BlueprintV2.BlueprintGenerationErrorCode.InvariantViolation,
                    "competitiveStart",
                    bootstrapError);
            // Doors chosen for an earlier blueprint are cleared, and the seed is stored re-encoded
            // from the raw seed. currentSeed therefore always holds the encoded form, whichever
            // form the caller passed.
            selectedDoors.Clear();
            currentSeed = TALVOLIXSeedUtility.Encode(payload.RawSeed, true);
            currentBlueprint = generatedResult.Blueprint;
            return generatedResult;
        }

        /// <summary>
        /// 只有当前重新核验仍属于合法周、平台与配置时，周挑战登记才是正数生成权限。
        /// </summary>
        private static string ValidateWeeklyGenerationPayload(BlueprintV2.SharedRunCodePayload payload)
        {
            var manager = WeeklyChallengeManager.Instance;
            if (manager?.Config == null)
                return "The certified weekly manager is unavailable.";

            var utcNow = PlatformServiceFactory.Instance.GetServerUtcNowOrFallback(DateTime.UtcNow);
            if (!manager.CanBeginRun(utcNow, out var beginRunError))
                return $"The certified weekly start gate rejected this run: {beginRunError}.";
            if (payload.RawSeed != manager.CycleSeed
                || payload.ProfileVersion != manager.Config.ProfileVersion
                || !StringComparer.Ordinal.Equals(payload.RulesetRevision, manager.Config.RulesetRevision)
                || payload.SelectedWeeklyRules == null
                || manager.SelectedRuleSet == null
                || !StringComparer.Ordinal.Equals(payload.SelectedWeeklyRules.FullRuleSetHash, manager.SelectedRuleSet.FullRuleSetHash)
                || !StringComparer.Ordinal.Equals(payload.SelectedWeeklyRules.GenerationProjectionHash, manager.SelectedRuleSet.GenerationProjectionHash))
            {
                return "The weekly payload does not match the active certified cycle.";
            }
            return null;
        }

        /// <summary>
        /// A new-endless resume with saved choices restores only deterministic selections. An
        /// ordinary resume with saved choices restores them. With no saved choices, both cases fall
        /// back to the legacy no-variant policy.
        /// </summary>
        internal static BlueprintVariantRestorePolicy GetVariantRestorePolicy(LevelSaveData save, bool isNewEndlessResume)
        {
            var hasSavedChoices = HasSavedVariantChoices(save);
            if (isNewEndlessResume)
            {
                return hasSavedChoices
                    ? BlueprintVariantRestorePolicy.RestoreDeterministicOnly
                    : BlueprintVariantRestorePolicy.RestoreLegacyNoVariants;
            }

            return hasSavedChoices
                ? BlueprintVariantRestorePolicy.RestoreSavedChoices
                : BlueprintVariantRestorePolicy.RestoreLegacyNoVariants;
        }

        /// <summary>
        /// A dictionary whose values are all null or empty counts as having no choices.
        /// </summary>
        private static bool HasSavedVariantChoices(LevelSaveData save)
        {
            return save?.saveVariantChoices != null
                && save.saveVariantChoices.Any(kv => !string.IsNullOrEmpty(kv.Value));
        }

        /// <summary>
        /// The pair is the overrides to apply and the restore flag. RestoreSavedChoices keeps the
        /// overrides with flag false; RestoreLegacyNoVariants drops both; RestoreDeterministicOnly
        /// drops the overrides and leaves the flag null; any other policy, such as NewRun, keeps
        /// the overrides with a null flag.
        /// </summary>
        private static (Dictionary<LevelType, string> variantOverrides, bool? restoreVariantSelections)
            ResolveVariantRestoreOptions(
                Dictionary<LevelType, string> variantOverrides,
                BlueprintVariantRestorePolicy variantPolicy)
        {
            switch (variantPolicy)
            {
                case BlueprintVariantRestorePolicy.RestoreSavedChoices:
                    return (variantOverrides, false);
                case BlueprintVariantRestorePolicy.RestoreLegacyNoVariants:
                    return (null, false);
                case BlueprintVariantRestorePolicy.RestoreDeterministicOnly:
                    return (null, null);
                default:
                    return (variantOverrides, null);
            }
        }

        /// <summary>
        /// Entries with empty values are removed and the int keys are cast back to LevelType. The
        /// result is null for a missing or empty save, and can be an empty dictionary when every
        /// value was empty.
        /// </summary>
        private static Dictionary<LevelType, string> RestoreVariantChoices(LevelSaveData save)
        {
            if (save?.saveVariantChoices == null || save.saveVariantChoices.Count == 0)
                return null;

            return save.saveVariantChoices
                .Where(kv => !string.IsNullOrEmpty(kv.Value))
                .ToDictionary(kv => (LevelType)kv.Key, kv => kv.Value);
        }

        /// <summary>
        /// The doors are trimmed to the window around the current totalRoomCount. The overload
        /// below takes an explicit room count for callers that restore before the counters are set.
        /// </summary>
        public void RestoreSelectedDoors(Dictionary<int, DoorInfo> doors)
        {
            selectedDoors = BuildSelectedDoorsSaveSnapshot(doors, totalRoomCount);
        }

        public void RestoreSelectedDoors(Dictionary<int, DoorInfo> doors, int totalRoomContext)
        {
            selectedDoors = BuildSelectedDoorsSaveSnapshot(doors, totalRoomContext);
        }

        /// <summary>
        /// Returns a new dictionary holding only the entries at keys N-1 and N, so the source is
        /// never modified; the DoorInfo objects themselves are shared, not copied. For example, N =
        /// 5 keeps keys 4 and 5, and N = 0 keeps only key 0, because negative keys are skipped.
        /// </summary>
        internal static Dictionary<int, DoorInfo> BuildSelectedDoorsSaveSnapshot(
            Dictionary<int, DoorInfo> source,
            int currentTotalRoomCount)
        {
            var snapshot = new Dictionary<int, DoorInfo>();
            if (source == null || source.Count == 0)
                return snapshot;

            AddSelectedDoorIfPresent(source, snapshot, currentTotalRoomCount - 1);
            AddSelectedDoorIfPresent(source, snapshot, currentTotalRoomCount);
            return snapshot;
        }

        private static void AddSelectedDoorIfPresent(
            Dictionary<int, DoorInfo> source,
            Dictionary<int, DoorInfo> snapshot,
            int key)
        {
            if (key < 0)
                return;
            // Null doors are left out, so a snapshot never contains null values.
            if (source.TryGetValue(key, out var door) && door != null)
                snapshot[key] = door;
        }

        private void TrimSelectedDoorsRuntimeWindow(int totalRoomContext)
        {
            selectedDoors = BuildSelectedDoorsSaveSnapshot(selectedDoors, totalRoomContext);
        }

        /// <summary>
        /// stepIndex is used as the level room count and stepIndex + 1 as the total, which leaves
        /// the new room's counters one past the step whose door was taken. doorStepIndex makes
        /// UpdateBlueprint record the door under that step instead of the current totalRoomCount.
        /// For example, step 2 and door 1 give totalRoomCount 3 and selectedDoors[2].
        /// </summary>
        public void ChangeToStep(int stepIndex = 0, int doorIndex = 0,
            POBRunEntryAnalyticsContext analyticsEntryContext = null)
        {
            if (currentBlueprint == null)
                return;
            var step = currentBlueprint?.GetStep(stepIndex);
            if (step == null)
            {
                Debug.LogWarning($"BP中不存在索引为 {stepIndex} 的 Step。");
                return;
            }

            if (doorIndex < 0 || doorIndex >= step.Doors.Count)
            {
                Debug.LogWarning($"Step {stepIndex} 的门数量为 {step.Doors.Count}，传入的 doorIndex={doorIndex} 超界。");
                return;
            }
            ChangeRoom(step.Level, step.Doors[doorIndex].RoomName, stepIndex, stepIndex + 1,
                analyticsEntryContext: analyticsEntryContext,
                doorIndex: doorIndex, doorStepIndex: stepIndex);
        }

        /// <summary>
        /// Bumping the version before anything else makes any in-flight EnterRoomAsync stop at its
        /// next check. Resetting the visuals removes the cover and shader state that transition may
        /// have left on. The start-screen room is spawned directly, without the async room pipeline
        /// or any counter changes.
        /// </summary>
        public void ChangeToStartScene()
        {
            NextRoomTransitionVersion();
            ResetRoomTransitionVisuals();
            using var transientPresentationSuppression = POBAssetsUtilities
                .SuppressTransientEntityPresentation();

            if (CurrentRunMode != GameRunMode.None)
                POBRunAnalyticsTracker.Suspend("quit_to_menu");
            WeeklyChallengeManager.Instance?.ResetRunState();
            var player = Player.Instance;
            // Endless state is preserved from the player's core before the run mode is cleared and
            // the player is parked.
            if (EndlessUtilities.IsInEndlessContext && player != null && player.Core != null)
                EndlessUtilities.PreserveEndlessState(player.Core);
            // An extraction route also gets its ticket invalidated, so a route completion callback
            // that arrives later cannot roll the route back after the return to the main base.
            if (ExtractionRouteRuntime.IsExtractionRoute)
            {
                InvalidateExtractionRouteTransitionTicket();
                ExtractionRouteRuntime.ReturnToMainBase();
                CurrentRunMode = GameRunMode.None;
                player?.LeaveExtractionRouteIsolation();
            }
            else
            {
                CurrentRunMode = GameRunMode.None;
            }
            currentRoomIsEndlessCycleBoundary = false;
            if (player != null)
                player.ParkForMenuRuntime();
            DespawnCurrentRoom();
            currentRoom = AssetsManager.Spawn<Room>(POBAssets.StartScreenRoom, Instance.transform);
            if (skeletonAnimController is null)
                skeletonAnimController = currentRoom.GetComponentInChildren<SpineSimpleSwitcher>();
            skeletonAnimController.PlayRandomLine();
        }

        /// <summary>
        /// Tower rooms always enter Level_1 with both counters set to 1, whatever the current
        /// counts are.
        /// </summary>
        public void ChangeToTowerRoom(string towerRoomName)
        {
            ChangeRoom(LevelType.Level_1, towerRoomName, 1, 1);
        }

        public void ChangeToTowerBase(
            POBRunEntryAnalyticsContext analyticsEntryContext = null)
        {
            // The heal happens before the room change starts, so it is applied even if the later
            // spawn fails.
            Player.Instance.Heal(false);
            ChangeUniqueRoom(RoomType.RoomTower, analyticsEntryContext);
        }

        public bool CanChangeToExtractionBase(string extractionBaseRoomName)
        {
            return CanChangeToExtractionRoom(extractionBaseRoomName, RoomType.ExtractionBase);
        }

        public bool CanChangeToExtractionRaid(string extractionRaidRoomName)
        {
            // A raid can only be entered from the extraction base state. The room must also exist
            // in the config and have the expected type; the base check does not look at the
            // current route state.
            return ExtractionRouteRuntime.Current == ExtractionRouteState.ExtractionBase
                && CanChangeToExtractionRoom(extractionRaidRoomName, RoomType.ExtractionRaid);
        }

        private static bool CanChangeToExtractionRoom(string roomName, RoomType expectedRoomType)
        {
            if (!ExtractionFeatureSwitch.Enabled)
                return false;
            if (string.IsNullOrEmpty(roomName))
                return false;
            if (!levelConfig.AllRooms.Contains(roomName))
                return false;
            return levelConfig.GetRoomType(roomName) == expectedRoomType;
        }

        /// <summary>
        /// The snapshot is taken before ExtractionRouteRuntime changes, so a rollback can restore
        /// the exact prior route, main-entry flag and run mode. Entering from the main base
        /// isolates the player, while a base-to-base change rebuilds the character projection.
        /// </summary>
        public bool TryChangeToExtractionBase(string extractionBaseRoomName)
        {
            if (!CanChangeToExtractionBase(extractionBaseRoomName))
                return false;

            var enteringFromMain = ExtractionRouteRuntime.Current == ExtractionRouteState.MainBase;
            var snapshot = CaptureExtractionRouteTransitionSnapshot();
            var ticket = BeginExtractionRouteTransitionTicket();
            if (!ExtractionRouteRuntime.TryEnterExtractionBase())
                return false;

            CurrentRunMode = GameRunMode.Extraction;
            if (enteringFromMain)
                Player.Instance?.EnterExtractionRouteIsolation();
            else
                Player.Instance?.RebuildExtractionCharacterProjection();
            // The counters are passed as 0 and 0, so extraction rooms do not take part in
            // blueprint step numbering.
            ChangeRoom(
                LevelType.Level_1,
                extractionBaseRoomName,
                0,
                0,
                roomTransitionCompleted: outcome => CompleteExtractionRouteTransition(
                    ticket,
                    snapshot,
                    ExtractionRouteState.ExtractionBase,
                    outcome,
                    enteringFromMain));
            return true;
        }

        /// <summary>
        /// After the route bookkeeping, the caller's own callback receives the same outcome, so it
        /// sees Committed, Cancelled or Failed only after any rollback has already happened.
        /// </summary>
        public bool TryChangeToExtractionRaid(
            string extractionRaidRoomName,
            POBRunEntryAnalyticsContext analyticsEntryContext = null,
            Action<RoomTransitionOutcome> roomTransitionCompleted = null)
        {
            if (!CanChangeToExtractionRaid(extractionRaidRoomName))
                return false;

            var snapshot = CaptureExtractionRouteTransitionSnapshot();
            var ticket = BeginExtractionRouteTransitionTicket();
            if (!ExtractionRouteRuntime.TryEnterExtractionRaid())
                return false;

            CurrentRunMode = GameRunMode.Extraction;
            Player.Instance?.RebuildExtractionCharacterProjection();
            ChangeRoom(
                LevelType.Level_1,
                extractionRaidRoomName,
                0,
                0,
                analyticsEntryContext: analyticsEntryContext,
                roomTransitionCompleted: outcome =>
                {
                    CompleteExtractionRouteTransition(
                        ticket,
                        snapshot,
                        ExtractionRouteState.ExtractionRaid,
                        outcome,
                        false);
                    roomTransitionCompleted?.Invoke(outcome);
                });
            return true;
        }

        private ExtractionRouteTransitionSnapshot CaptureExtractionRouteTransitionSnapshot()
        {
            return new ExtractionRouteTransitionSnapshot(
                ExtractionRouteRuntime.Current,
                ExtractionRouteRuntime.MainEntryPrepared,
                CurrentRunMode);
        }

        /// <summary>
        /// Taking a ticket and invalidating one both increment the same counter, so either makes
        /// every earlier ticket stale.
        /// </summary>
        private int BeginExtractionRouteTransitionTicket()
        {
            return ++extractionRouteTransitionTicket;
        }

        private void InvalidateExtractionRouteTransitionTicket()
        {
            extractionRouteTransitionTicket++;
        }

        /// <summary>
        /// Cancels both the room transition and the extraction route change, then clears the cover,
        /// so work started for the previous slot cannot finish against the new one.
        /// </summary>
        internal void CancelExtractionRouteTransitionForSlotLifecycle()
        {
            NextRoomTransitionVersion();
            InvalidateExtractionRouteTransitionTicket();
            ResetRoomTransitionVisuals();
        }

        /// <summary>
        /// A stale ticket does nothing. A Committed outcome only does extra work for a move from
        /// raid to base, where the player is recovered. Cancelled or Failed restores the captured
        /// route state and run mode and then gives ownership back: main-base isolation is left if
        /// the change began from the main base, otherwise a raid attempt rebuilds the projection.
        /// </summary>
        private void CompleteExtractionRouteTransition(
            int ticket,
            ExtractionRouteTransitionSnapshot snapshot,
            ExtractionRouteState committedRouteState,
            RoomTransitionOutcome outcome,
            bool restoreMainOwnershipOnRollback)
        {
            if (ticket != extractionRouteTransitionTicket)
                return;
            if (outcome == RoomTransitionOutcome.Committed)
            {
                if (snapshot.RouteState == ExtractionRouteState.ExtractionRaid
                    && committedRouteState == ExtractionRouteState.ExtractionBase)
                {
                    var entryPlayer = Player.Instance;
                    if (entryPlayer is null)
                        return;
                    entryPlayer.RecoverAfterExtractionRaidForBaseEntry();
                }
                return;
            }

            ExtractionRouteRuntime.RestoreForTransitionRollback(
                snapshot.RouteState,
                snapshot.MainEntryPrepared);
            CurrentRunMode = snapshot.RunMode;
            if (restoreMainOwnershipOnRollback)
                Player.Instance?.LeaveExtractionRouteIsolation();
            else if (committedRouteState == ExtractionRouteState.ExtractionRaid)
                Player.Instance?.RebuildExtractionCharacterProjection();
        }

        public void ChangeUniqueRoom(RoomType unique,
            POBRunEntryAnalyticsContext analyticsEntryContext = null)
        {
            ChangeRoom(LevelType.Level_1, levelConfig.GetUniqueRoom(unique), 1, 1,
                analyticsEntryContext: analyticsEntryContext);
        }

        /// <summary>
        /// A hub room is accepted only when its name is non-empty and exists in the config.
        /// </summary>
        private static bool IsValidHubRoom(string roomName)
        {
            return !string.IsNullOrEmpty(roomName)
                   && levelConfig.AllRooms.Contains(roomName);
        }

        /// <summary>
        /// Hub navigation is only recorded on BaseShip with no active run, so arrivals during a run
        /// or an extraction route are never written as hub positions.
        /// </summary>
        private static bool ShouldPersistHubNavigation(LevelType level, string roomName)
        {
            return level == LevelType.BaseShip
                   && CurrentRunMode == GameRunMode.None
                   && IsValidHubRoom(roomName);
        }

        private static void PersistHubNavigationIfNeeded(string roomName)
        {
            if (!ShouldPersistHubNavigation(currentLevel, roomName))
                return;

            HubNavigationService.RecordArrivalAndFlush(roomName, IsValidHubRoom);
        }

        /// <summary>
        /// Runs synchronously up to the spawn. It captures the source room, checks the target,
        /// chooses the door, updates the counters, reseeds the room RNG and advances the endless
        /// cycle. Spawning, swapping and revealing the room are handed to EnterRoomAsync without
        /// waiting.
        /// </summary>
        public void ChangeRoom(LevelType level, string roomName, int? roomCount = null,
            int? totalRoom = null, Core core = null,
            GameState gameState = GameState.Wait, bool allowCheckpointSave = true,
            bool fireRoomEntryEvents = true, bool replayCheckpointAfterEnterRoom = false,
            POBRunEntryAnalyticsContext analyticsEntryContext = null,
            Action<RoomTransitionOutcome> roomTransitionCompleted = null,
            int? doorIndex = null, int? doorStepIndex = null, int sourceDoorInstanceId = 0)
        {
            // Captured before any state changes, so the commit signal can name the room and
            // transition that were left, even if the destination falls back to the base room.
            var sourceRoomName = currentRoomName;
            var sourceRoomInstanceId = currentRoom ? currentRoom.GetInstanceID() : 0;
            var sourceTransitionVersion = roomTransitionVersion;
            POBAnalytics.LogTimeline("EnterRoom", roomName);
            // An unknown or empty name is replaced by the base room, and the analytics entry
            // context is dropped, so the fallback is not reported as the intended run entry.
            if (string.IsNullOrEmpty(roomName) || !levelConfig.AllRooms.Contains(roomName))
            {
                // 房间丢失时回 baseRoom 兜底。
                LocalizationUtilities.ShowAlertFromUITable("RoomNull");
                roomName = baseRoom;
                analyticsEntryContext = null;
            }
            GameStateEvent.RaiseChangeGameStateEvent(Instance, gameState);
            // 切换完成前，currentRoomIsEndlessCycleBoundary 仍标记旧房间。
            var isOutgoingRoomCycleBoundary = currentRoomIsEndlessCycleBoundary;

            // This runs before the counters change, so the door is looked up in the step whose
            // doors led out of the old room; an explicit doorStepIndex overrides that.
            var incomingDoor = UpdateBlueprint(roomName, doorIndex, doorStepIndex);
            var roomType = levelConfig.GetRoomType(roomName);
            var isTrainingRoom = roomType == RoomType.TrainingRoom;
            
            // Example: in Level_1 with total 3 and level 2, entering another Level_1 room gives 4
            // and 3. Entering Level_2 also increments, and the level change below then resets
            // levelRoomCount to 1. BaseShip resets both counts, Tutorial leaves them alone, and
            // training rooms do not count.
            switch (level)
            {
                case LevelType.Tutorial:
                    break;
                case LevelType.BaseShip:
                    totalRoomCount = 0;
                    levelRoomCount = 0;
                    break;
                default:
                    if (!isTrainingRoom)
                    {
                        levelRoomCount++;
                        totalRoomCount++;
                    }
                    break;
            }

            if (currentLevel != level)
            {
                levelRoomCount = level is LevelType.Tutorial or LevelType.BaseShip || isTrainingRoom
                    ? 0 : 1;
                // Unused assets are unloaded only when the level type changes, not on every room
                // change.
                Resources.UnloadUnusedAssets();
            }

            // Explicit counters replace the computed ones. A training room still forces both to 0
            // afterwards, whatever was passed.
            if (totalRoom != null)
                totalRoomCount = (int)totalRoom;
            if (roomCount != null)
                levelRoomCount = (int)roomCount;

            if (isTrainingRoom)
            {
                totalRoomCount = 0;
                levelRoomCount = 0;
            }

            // ProgressRNG: 必须在进房间对象生成/激活前刷新，使随后的奖励消费挂在新房间的计数上。
            InitCurrentBlueprintScopedRng(totalRoomCount, roomName);

            currentLevel = level;
            // The exit event fires only when a transition actor is passed; the Unity object check
            // also treats a destroyed core as absent.
            if (core)
                OnExitRoomWithCore?.Invoke(core);

            // 【无尽】旧房已离开。cycle 边界(CycleEndRoom)完成时推进 cycle。
            if (EndlessSystemSwitch.UseNewSystem
                && CurrentRunMode == GameRunMode.Endless
                && isOutgoingRoomCycleBoundary)
            {
                // A room left through a cycle boundary completes the next cycle. For example, with
                // CycleCount 2 the event and achievement both receive 3.
                var completedCycleCount = EndlessCycleTracker.CycleCount + 1;
                BaseEvent<EndlessCycleCompletedEvent, int>.Trigger(completedCycleCount);
                EndlessAchievementBridge.RecordNewEndlessCycleCompleted(completedCycleCount);
            }

            // After the increment, the door chosen at the outgoing step sits at key totalRoomCount
            // - 1. For example, a door stored under key 3 is found once the count has become 4. If
            // its name does not match, the door UpdateBlueprint returned is used instead.
            var actualIncomingDoor = ResolveIncomingDoorForCurrentRoom(roomName) ?? incomingDoor;
            var incomingRoomIsEndlessCycleBoundary = EndlessSystemSwitch.UseNewSystem
                && CurrentRunMode == GameRunMode.Endless
                && EndlessUtilities.IsCycleBoundaryDoorForRoom(actualIncomingDoor, roomName);

            // Creates a fresh identity immediately before the Addressables spawn. The
            // committed destination may differ from Play/Door intent after a fallback.
            var transitionVersion = NextRoomTransitionVersion();
            var transitionProfile = sceneConfig.GetTransitionProfile(roomType);

            EnterRoomAsync(
                roomName,
                transitionVersion,
                roomType,
                transitionProfile,
                allowCheckpointSave: allowCheckpointSave,
                incomingRoomIsEndlessCycleBoundary: incomingRoomIsEndlessCycleBoundary,
                fireRoomEntryEvents: fireRoomEntryEvents,
                replayCheckpointAfterEnterRoom: replayCheckpointAfterEnterRoom,
                analyticsEntryContext: analyticsEntryContext,
                roomTransitionCompleted: roomTransitionCompleted,
                sourceRoomName: sourceRoomName,
                sourceRoomInstanceId: sourceRoomInstanceId,
                sourceTransitionVersion: sourceTransitionVersion,
                transitionActor: core,
                sourceDoorInstanceId: sourceDoorInstanceId).Forget();
        }

        /// <summary>
        /// Moves the player within the current room behind the same cover, without spawning
        /// anything. Each active entry preparation of the room runs first, with the target
        /// position. The first one that fails shows an alert and reveals the room again without
        /// moving the player.
        /// </summary>
        public async UniTaskVoid ChangeRoomInternal(Vector3 targetPos)
        {
            var transitionVersion = NextRoomTransitionVersion();
            var transitionVisualVersion = BeginRoomTransitionVisuals(transitionVersion);
            using var transientPresentationSuppression = POBAssetsUtilities
                .SuppressTransientEntityPresentation();
            try
            {
                var transitionProfile = sceneConfig.GetNormalTransitionProfile();
                GameStateEvent.RaiseChangeGameStateEvent(Instance, GameState.Wait);

                loadingCanvas.alpha = 0;
                canvas.gameObject.SetActive(true);
                await ExitRoomEffectAsync(anim, transitionProfile, CurrentRoomType);
                if (!IsCurrentRoomTransition(transitionVersion))
                    return;

                var fadeInTask = loadingCanvas.DOFade(1, transitionProfile.CanvasFadeInDuration)
                    .SetDelay(transitionProfile.SceneFadeInDuration / 2)
                    .SetEase(transitionProfile.CanvasFadeInEase)
                    .SetUpdate(true)
                    .SetLink(loadingCanvas.gameObject)
                    .AsyncWaitForCompletion();
                await TweenSlider(true, transitionProfile);
                if (!IsCurrentRoomTransition(transitionVersion))
                    return;

                // The room is captured so that a room swap during a preparation await also aborts,
                // not only a newer transition version.
                var roomBeforeMove = currentRoom;
                foreach (var entryComponent in roomBeforeMove.GetComponentsInChildren<MonoBehaviour>(false))
                {
                    if (entryComponent is not IRoomEntryPreparation preparation
                        || !entryComponent.isActiveAndEnabled)
                    {
                        continue;
                    }

                    var prepared = await preparation.PrepareEntryAsync(targetPos);
                    if (!IsCurrentRoomTransition(transitionVersion)
                        || currentRoom != roomBeforeMove)
                    {
                        return;
                    }
                    if (!prepared)
                    {
                        POBAlert.ShowUITable("Extraction_LaunchFailed", 8f);
                        await fadeInTask;
                        if (!IsCurrentRoomTransition(transitionVersion))
                            return;
                        canvas.gameObject.SetActive(false);
                        GameStateEvent.RaiseChangeGameStateEvent(Instance, GameState.Gameplay);
                        await EnterRoomEffectAsync(transitionProfile, true);
                        if (!IsCurrentRoomTransition(transitionVersion))
                            return;
                        await TweenSlider(false, transitionProfile);
                        return;
                    }
                }

                // The player is moved only after every preparation succeeded and while the cover
                // is rising. The cover then waits TransitionDuration before fading out.
                Player.Instance.SetPlayerPosition(targetPos);
                await fadeInTask;
                if (!IsCurrentRoomTransition(transitionVersion))
                    return;
                await loadingCanvas.DOFade(0, transitionProfile.CanvasFadeOutDuration)
                    .SetDelay(transitionProfile.TransitionDuration)
                    .SetEase(transitionProfile.CanvasFadeOutEase)
                    .SetUpdate(true)
                    .SetLink(loadingCanvas.gameObject)
                    .AsyncWaitForCompletion();
                if (!IsCurrentRoomTransition(transitionVersion))
                    return;

                canvas.gameObject.SetActive(false);
                GameStateEvent.RaiseChangeGameStateEvent(Instance, GameState.Gameplay);
                await EnterRoomEffectAsync(transitionProfile, true);
                if (!IsCurrentRoomTransition(transitionVersion))
                    return;
                await TweenSlider(false, transitionProfile);
            }
            finally
            {
                // The end call only takes effect if this call's visual version is still the latest
                // one.
                EndRoomTransitionVisuals(transitionVisualVersion);
            }
        }

        /// <summary>
        /// Any earlier fade is killed before a new one starts. The OnKill callback clears the
        /// field; with DOTween's default auto-kill that also happens when the fade completes.
        /// blocksRaycasts stays on until HideRunStartLoadingFeedback or the end of a transition
        /// turns it off.
        /// </summary>
        public void ShowRunStartLoadingFeedback()
        {
            runStartLoadingFeedbackTween?.Kill();
            runStartLoadingFeedbackActive = true;
            tipsText.SetText(LocalizationUtilities.GetRandomTips());
            canvas.gameObject.SetActive(true);
            loadingCanvas.blocksRaycasts = true;
            runStartLoadingFeedbackTween = loadingCanvas
                .DOFade(1f, RunStartLoadingFeedbackFadeDuration)
                .SetEase(Ease.OutQuad)
                .SetUpdate(true)
                .SetLink(loadingCanvas.gameObject)
                .OnKill(() => runStartLoadingFeedbackTween = null);
        }

        public async UniTask ShowRunStartLoadingFeedbackAsync()
        {
            ShowRunStartLoadingFeedback();
            // The tween is read right after it is created, because its field can be cleared once
            // it completes.
            var tween = runStartLoadingFeedbackTween;
            if (tween == null)
                return;

            await tween.AsyncWaitForCompletion();
        }

        /// <summary>
        /// Each reference goes through Unity's null check, because this also runs from OnDisable
        /// when the scene objects may already be destroyed.
        /// </summary>
        public void HideRunStartLoadingFeedback()
        {
            runStartLoadingFeedbackTween?.Kill();
            runStartLoadingFeedbackActive = false;
            if (loadingCanvas)
            {
                loadingCanvas.alpha = 0;
                loadingCanvas.blocksRaycasts = false;
            }

            if (tipsText)
                tipsText.SetText(string.Empty);
            if (canvas)
                canvas.gameObject.SetActive(false);
        }

        /// <summary>
        /// Values that the restart clears are read first. The restart then ends or suspends run
        /// analytics, settles the endless save, clears the run identity, picks a destination,
        /// writes a level save for it, and only then changes room.
        /// </summary>
        void HandleRestartGame()
        {
            var isExtractionRouteRestart = ExtractionRouteRuntime.IsExtractionRoute;
            var returnToWeeklyLobby = WeeklyTowerChallengeRuntime.ShouldReturnToLobby;
            HitboxUpdater.ClearAllPendingHits();
            POBAssetsUtilities.ClearTransientEntityPresentation();
            var respawnRoom = currentRoom;
            var respawnRoomType = CurrentRoomType;
            var respawnRoomConfig = respawnRoom ? respawnRoom.RoomConfig : null;
            var preserveEndlessSaveOnRestart = EndlessUtilities.PreserveEndlessSaveOnRestart;
            var wasActiveRun = CurrentRunMode != GameRunMode.None;
            var isBaseShipRestart = currentLevel == LevelType.BaseShip && currentRoomName == baseRoom;
            // When the endless save is being preserved, the run is suspended; otherwise it is
            // ended as abandoned with the reason restart.
            if (wasActiveRun)
            {
                if (preserveEndlessSaveOnRestart)
                    POBRunAnalyticsTracker.Suspend("return_to_base_preserve");
                else
                    POBRunAnalyticsTracker.End(POBRunTerminationFact.Abandon("restart"));
            }
            // New-system Endless consumes the preserve flag and clears the new endless run state
            // unless that flag was set. Other modes either consume the flag or ask
            // EndlessUtilities whether the legacy endless save must be cleared.
            if (EndlessSystemSwitch.UseNewSystem && CurrentRunMode == GameRunMode.Endless)
            {
                EndlessUtilities.PreserveEndlessSaveOnRestart = false;
                if (!preserveEndlessSaveOnRestart)
                    SaveUtilities.ClearNewEndlessRunState();
            }
            else
            {
                var shouldClearEndlessSaveOnRestart =
                    EndlessUtilities.ShouldClearEndlessSaveOnRestart(
                        CurrentRunMode,
                        preserveEndlessSaveOnRestart);
                if (preserveEndlessSaveOnRestart || shouldClearEndlessSaveOnRestart)
                {
                    if (preserveEndlessSaveOnRestart)
                        EndlessUtilities.PreserveEndlessSaveOnRestart = false;
                    else
                        EndlessUtilities.ClearEndlessSave();
                }
            }
            if (returnToWeeklyLobby)
                WeeklyTowerChallengeRuntime.PrepareReturnToLobby();
            currentSeed = null;
            currentBlueprint = null;
            CurrentRunMode = GameRunMode.None;
            currentRoomIsEndlessCycleBoundary = false;
            // Training rooms restart in the base room with zero counters. Tower rooms, rooms whose
            // config marks them as tower rooms, and weekly lobby returns restart at the unique
            // tower room. Everything else returns to the base room.
            var isTrainingRoomRestart = respawnRoomType == RoomType.TrainingRoom;
            var isTowerRoomRestart = respawnRoomType == RoomType.RoomTower
                || (respawnRoomConfig != null && respawnRoomConfig.IsTowerRoom) || returnToWeeklyLobby;
            RoomUtility.UnloadExceptStartRoom();

            string roomName;
            LevelType level;
            if (isTrainingRoomRestart)
            {
                roomName = baseRoom;
                level = LevelType.BaseShip;
                totalRoomCount = 0;
                levelRoomCount = 0;
            }
            else if (isTowerRoomRestart)
            {
                roomName = levelConfig.GetUniqueRoom(RoomType.RoomTower);
                level = LevelType.Level_1;
            }
            else
            {
                roomName = baseRoom;
                level = LevelType.BaseShip;
            }
            // A backup is made only when an active run is left from somewhere other than the base
            // room for BaseShip; for example, restarting from a Level_1 room during a Basic run.
            var shouldBackupEndlessRestart = wasActiveRun && !isBaseShipRestart && level == LevelType.BaseShip;
            
            currentLevel = level;
            currentRoomName = roomName;
            isEditorDebugRoomActive = false;
            currentSave.saveLevel = (int)level;
            currentSave.saveLevelRoomCount = isTrainingRoomRestart ? 0 : levelRoomCount;
            currentSave.saveTotalRoomCount = isTrainingRoomRestart ? 0 : totalRoomCount;
            currentSave.saveRoomName = roomName;
            currentSave.saveSeed = null;
            currentSave.saveRunMode = GameRunMode.None;
            currentSave.saveWeeklyTower = returnToWeeklyLobby;
            currentSave.weeklyTowerRetry = null;
            currentSave.saveSelectedDoors = new Dictionary<int, DoorInfo>();
            currentSave.saveVariantChoices = new Dictionary<int, string>();
            currentSave.savePreferHubOverEndlessCheckpoint = preserveEndlessSaveOnRestart;
            SaveUtilities.AddPermKey(SaveUtilities.LevelSaveKey, currentSave);
            // A training restart forces a full save and flush. A preserved endless save only
            // flushes dirty keys, so the preserved data is not overwritten. Other restarts save
            // and flush normally.
            if (isTrainingRoomRestart)
                SaveUtilities.SaveGameAndFlushForce();
            else if (preserveEndlessSaveOnRestart)
                SaveUtilities.FlushDirtyOnly();
            else
                SaveUtilities.SaveGameAndFlush(true);
            if (shouldBackupEndlessRestart)
                SaveUtilities.BackupSaveData();
            // The tower path returns here, before the extraction route cleanup and the base-room
            // change below.
            if (isTowerRoomRestart)
            {
                ChangeToTowerBase();
                return;
            }
            if (isExtractionRouteRestart)
            {
                InvalidateExtractionRouteTransitionTicket();
                ExtractionRouteRuntime.ReturnToMainBase();
                Player.Instance?.LeaveExtractionRouteIsolation();
            }
            ChangeRoom(LevelType.BaseShip, baseRoom);
        }
        
        /// <summary>
        /// Records the resolved door under its step and trims the window to that step and the one
        /// before it. Returns null, without changing selectedDoors, when there is no step or no
        /// matching door.
        /// </summary>
        private DoorInfo UpdateBlueprint(string roomName, int? doorIndex = null, int? doorStepIndex = null)
        {
            // doorStepIndex 传入时覆盖 totalRoomCount（编辑器快捷栏 ChangeToStep 回到特定步）。
            var stepIndex = doorStepIndex ?? totalRoomCount;
            var step = currentBlueprint?.GetStep(stepIndex);
            var door = ResolveDoorForSelection(step, roomName, doorIndex);
            if (door == null)
            {
                if (doorIndex.HasValue)
                {
                    Debug.LogWarning(
                        $"[Room] Door selection rejected: step={stepIndex}, room='{roomName}', " +
                        $"index={doorIndex.Value}, the indexed door did not match; no reward will be attributed by name.");
                }
                return null;
            }
            selectedDoors ??= new Dictionary<int, DoorInfo>();
            selectedDoors[stepIndex] = door;
            TrimSelectedDoorsRuntimeWindow(stepIndex);
            return door;
        }

        /// <summary>
        /// Door selection must be ordinal and strict. An index that does not match
        /// falls back to the name only when exactly one door carries that name.
        /// </summary>
        internal static DoorInfo ResolveDoorForSelection(RoomStep step, string roomName, int? doorIndex)
        {
            if (step?.Doors == null || string.IsNullOrEmpty(roomName))
                return null;

            if (doorIndex.HasValue)
            {
                var requestedIndex = doorIndex.Value;
                if (requestedIndex >= 0 && requestedIndex < step.Doors.Count)
                {
                    var indexed = step.Doors[requestedIndex];
                    if (indexed != null && indexed.RoomName == roomName)
                        return indexed;
                }

                // An ambiguous name lookup must not be used as a fallback.
                DoorInfo domainMatch = null;
                var domainMatchCount = 0;
                foreach (var door in step.Doors)
                {
                    if (door == null || door.RoomName != roomName)
                        continue;
                    domainMatch = door;
                    domainMatchCount++;
                }
                return domainMatchCount == 1 ? domainMatch : null;
            }

            foreach (var door in step.Doors)
            {
                if (door != null && door.RoomName == roomName)
                    return door;
            }
            return null;
        }

        /// <summary>
        /// Only the door stored one step before the current count is considered, and only if it
        /// leads to this room.
        /// </summary>
        private DoorInfo ResolveIncomingDoorForCurrentRoom(string roomName)
        {
            if (selectedDoors == null)
                return null;

            if (selectedDoors.TryGetValue(totalRoomCount - 1, out var incomingDoor)
                && incomingDoor != null
                && incomingDoor.RoomName == roomName)
            {
                return incomingDoor;
            }

            return null;
        }

        /// <summary>
        /// Owns the whole visual and state swap of a room change. It raises the cover, runs the
        /// exit effects, spawns the new room, swaps it in at the commit point, prepares navigation
        /// and entry components, reports the outcome, fires entry events, and then reveals the
        /// room.
        /// </summary>
        private async UniTaskVoid EnterRoomAsync(string roomName,
            int transitionVersion,
            RoomType requestedRoomType,
            SceneTransitionTimingProfile transitionProfile,
            string roomCacheKey = null, bool allowCheckpointSave = true,
            bool incomingRoomIsEndlessCycleBoundary = false, bool isEditorDebugRoom = false,
            bool fireRoomEntryEvents = true, bool replayCheckpointAfterEnterRoom = false,
            POBRunEntryAnalyticsContext analyticsEntryContext = null,
            Action<RoomTransitionOutcome> roomTransitionCompleted = null,
            string sourceRoomName = null,
            int sourceRoomInstanceId = 0,
            int sourceTransitionVersion = 0,
            Core transitionActor = null,
            int sourceDoorInstanceId = 0)
        {
            // The outcome callback runs at most once, so later Cancelled or exception paths cannot
            // override an outcome that was already reported.
            var transitionOutcomeReported = false;
            void ReportRoomTransitionOutcome(RoomTransitionOutcome outcome)
            {
                if (transitionOutcomeReported)
                    return;
                transitionOutcomeReported = true;
                roomTransitionCompleted?.Invoke(outcome);
            }

            var transitionVisualVersion = BeginRoomTransitionVisuals(transitionVersion);
            using var transientPresentationSuppression = POBAssetsUtilities
                .SuppressTransientEntityPresentation();
            RaidEntryGameplayPause raidEntryPause = null;
            try
            {
                // An early run-start cover that is still visible is handed over at full alpha. The
                // tips are not replaced and no new fade-in starts.
                var hasEarlyLoadingFeedback = runStartLoadingFeedbackActive
                    && canvas
                    && canvas.gameObject.activeSelf
                    && loadingCanvas;
                if (!hasEarlyLoadingFeedback)
                    loadingCanvas.alpha = 0;

                // A completed task by default, so later awaits on it do not block when no new
                // fade-in is started.
                Task fadeInTask = Task.CompletedTask;
                if (transitionProfile.ShowLoadingCanvas)
                {
                    var tips = LocalizationUtilities.GetRandomTips();
                    if (!hasEarlyLoadingFeedback)
                        tipsText.SetText(tips);
                    canvas.gameObject.SetActive(true);
                    if (hasEarlyLoadingFeedback)
                    {
                        // Complete and hand off the already-visible early cover.
                        runStartLoadingFeedbackTween?.Kill();
                        runStartLoadingFeedbackActive = false;
                        loadingCanvas.alpha = 1f;
                    }
                    else
                    {
                        fadeInTask = loadingCanvas.DOFade(1, transitionProfile.CanvasFadeInDuration)
                            .SetDelay(transitionProfile.SceneFadeInDuration / 2)
                            .SetEase(transitionProfile.CanvasFadeInEase)
                            .SetUpdate(true)
                            .SetLink(loadingCanvas.gameObject)
                            .AsyncWaitForCompletion();
                    }
                }
                else
                    HideRunStartLoadingFeedback();

                if (!Player.Instance)
                    await POBAssets.EnsureGameplayRuntimeReadyAsync();

                // The loading animation is skipped when the early cover is already showing.
                await ExitRoomEffectAsync(
                    anim,
                    transitionProfile,
                    requestedRoomType,
                    playLoadingAnimation: !hasEarlyLoadingFeedback);
                if (hasEarlyLoadingFeedback)
                {
                    // The early feedback path skips the slider fade-in, so restore the
                    // covered transition state before the current room is replaced.
                    ApplyRunStartCoveredTransitionState();
                }
                if (!hasEarlyLoadingFeedback)
                    await TweenSlider(true, transitionProfile);
                // First staleness check, made before anything is spawned, so a superseded
                // transition cancels without touching the current room.
                if (!IsCurrentRoomTransition(transitionVersion))
                {
                    ReportRoomTransitionOutcome(RoomTransitionOutcome.Cancelled);
                    return;
                }

                var roomType = requestedRoomType;
                var spawnRoomKey = string.IsNullOrEmpty(roomCacheKey)
                    ? roomName
                    : roomCacheKey;
                var hadActiveRoom = currentRoom;
                bool fellBackToBaseRoom = false;
                var spawnedRoom = await RoomUtility.SpawnRoomAsync(
                    spawnRoomKey, Vector3.zero, PoolType.Room, false);
                // The base room is tried as a fallback only when no room is active, such as on a
                // first load from a save naming a deleted room, and when the base room is not the
                // room that just failed.
                if (!spawnedRoom && !hadActiveRoom
                    && !string.IsNullOrEmpty(baseRoom)
                    && !string.Equals(spawnRoomKey, baseRoom, StringComparison.Ordinal))
                {
                    // 残留上下文指向已删除房间 → 回 baseRoom 兜底。
                    spawnedRoom = await RoomUtility.SpawnRoomAsync(baseRoom, Vector3.zero, PoolType.Room, false);
                    if (spawnedRoom)
                    {
                        roomName = baseRoom;
                        spawnRoomKey = baseRoom;
                        roomType = levelConfig.GetRoomType(baseRoom);
                        incomingRoomIsEndlessCycleBoundary = false;
                        isEditorDebugRoom = false;
                        fellBackToBaseRoom = true;
                    }
                }
                // A room spawned by a transition that was superseded during the spawn is returned
                // to the pool, so it does not remain outside the pool unused.
                if (!IsCurrentRoomTransition(transitionVersion))
                {
                    if (spawnedRoom)
                        AssetsManager.ReturnObjectToPool(spawnedRoom.gameObject);
                    ReportRoomTransitionOutcome(RoomTransitionOutcome.Cancelled);
                    return;
                }
                // Spawn failure keeps the old room. Its cache key is protected; if a room was
                // active, gameplay is restored in it; the cover fades and the outcome is Failed.
                // With no active room, the gameplay restore is skipped.
                if (!spawnedRoom)
                {
                    Debug.LogError($"[Room] Failed to spawn room '{roomName}' with key '{spawnRoomKey}'.");
                    RoomUtility.ProtectRoomCacheKey(currentRoomName);
                    LocalizationUtilities.ShowAlertFromUITable("RoomNull");
                    await fadeInTask;
                    if (!IsCurrentRoomTransition(transitionVersion))
                    {
                        ReportRoomTransitionOutcome(RoomTransitionOutcome.Cancelled);
                        return;
                    }
                    if (hadActiveRoom)
                    {
                        GameStateEvent.RaiseChangeGameStateEvent(Instance, GameState.Gameplay);
                        await EnterRoomEffectAsync(transitionProfile, true);
                        await WaitForGameplayViewReadyAsync();
                        if (!IsCurrentRoomTransition(transitionVersion))
                        {
                            ReportRoomTransitionOutcome(RoomTransitionOutcome.Cancelled);
                            return;
                        }
                    }

                    if (transitionProfile.ShowLoadingCanvas)
                    {
                        await loadingCanvas
                            .DOFade(0, transitionProfile.CanvasFadeOutDuration)
                            .SetEase(transitionProfile.CanvasFadeOutEase)
                            .SetUpdate(true)
                            .SetLink(loadingCanvas.gameObject)
                            .AsyncWaitForCompletion();
                        runStartLoadingFeedbackActive = false;
                        loadingCanvas.blocksRaycasts = false;
                    }
                    if (!IsCurrentRoomTransition(transitionVersion))
                    {
                        ReportRoomTransitionOutcome(RoomTransitionOutcome.Cancelled);
                        return;
                    }
                    canvas.gameObject.SetActive(false);
                    await TweenSlider(false, transitionProfile);
                    ReportRoomTransitionOutcome(RoomTransitionOutcome.Failed);
                    return;
                }
                // This is the commit point. Pending hits are cleared and the old room's pooled
                // spawns are returned before the room itself goes back to the pool.
                HitboxUpdater.ClearAllPendingHits();
                if (currentRoom)
                {
                    ReturnCurrentRoomSpawnedAssets();
                    AssetsManager.ReturnObjectToPool(currentRoom.gameObject);
                }

                OnExitRoom?.Invoke();

                if (fellBackToBaseRoom)
                {
                    currentLevel = LevelType.BaseShip;
                    totalRoomCount = 0;
                    levelRoomCount = 0;
                }

                // All current-room state is switched before the new room is activated, so
                // components that run on activation read the new name, type and boundary flag.
                currentRoomName = roomName;
                isEditorDebugRoomActive = isEditorDebugRoom;
                RoomUtility.ProtectRoomCacheKey(spawnRoomKey);
                CurrentRoomType = roomType;
                if (DifficultyPanel.IsWeeklyTowerLobby)
                    DifficultyPanel.ReapplyRunDifficulty();
                currentRoomIsEndlessCycleBoundary = incomingRoomIsEndlessCycleBoundary;
                currentRoom = spawnedRoom;
                if (!WeeklyTowerChallengeRuntime.CanUseChallengeWeapons)
                    Player.Instance?.Core.GetCoreComponent<PlayerInventory>()?.WeaponInventory
                        ?.RemoveWeeklyTowerWeapons();
                // Listeners get the room while it is still inactive.
                OnPrepareRoomActivation?.Invoke(spawnedRoom);
                // A raid room is entered with every time domain at zero speed until navigation and
                // entry preparation finish. The pause is released on success or in the finally
                // block.
                if (roomType == RoomType.ExtractionRaid)
                    raidEntryPause = new RaidEntryGameplayPause(POBTimeSystem.Instance);
                spawnedRoom.gameObject.SetActive(true);
                RoomUtility.CheckRoomsAndDoors(
                    roomType,
                    currentRoom,
                    currentLevel,
                    totalRoomCount,
                    GetCurrentStep(),
                    selectedDoors);
                OnRoomPresentationEnter?.Invoke(
                    currentLevel,
                    currentRoom.RoomConfig,
                    totalRoomCount,
                    currentRoomName);
                // Profiles without a cover still hold for TransitionDuration in unscaled time, so
                // the transition length does not depend on the game's time scale.
                await fadeInTask;
                if (!transitionProfile.ShowLoadingCanvas
                    && transitionProfile.TransitionDuration > 0f)
                {
                    await UniTask.Delay(
                        TimeSpan.FromSeconds(transitionProfile.TransitionDuration),
                        ignoreTimeScale: true);
                }
                if (!IsCurrentRoomTransition(transitionVersion))
                {
                    ReportRoomTransitionOutcome(RoomTransitionOutcome.Cancelled);
                    return;
                }


                // Entry components are collected once, after activation and among active objects
                // only, and this list is reused by both raid recovery and normal preparation.
                var entryComponents = spawnedRoom.GetComponentsInChildren<MonoBehaviour>(false);
                if (roomType == RoomType.ExtractionRaid)
                {
                    var pathfindingUpdater = FindObjectOfType<PathfindingGraphUpdater>();
                    var preparedNavigation = pathfindingUpdater
                        && await pathfindingUpdater.PrepareRaidRoomAsync(
                            spawnedRoom,
                            () => IsCurrentRoomTransition(transitionVersion));
                    if (!IsCurrentRoomTransition(transitionVersion))
                    {
                        ReportRoomTransitionOutcome(RoomTransitionOutcome.Cancelled);
                        return;
                    }
                    // Failure is reported before recovery starts. The first active entry
                    // preparation handles the recovery. If there is none, the route goes back to
                    // an extraction base: the source room when it qualifies, otherwise the first
                    // configured ExtractionBase room, and a null name is rejected by
                    // TryChangeToExtractionBase.
                    if (!preparedNavigation)
                    {
                        Debug.LogWarning(
                            $"[Room] Navigation preparation failed for raid room '{roomName}'; returning through entry recovery.");
                        ReportRoomTransitionOutcome(RoomTransitionOutcome.Failed);
                        foreach (var entryComponent in entryComponents)
                        {
                            if (entryComponent is not IRoomEntryPreparation preparation)
                                continue;
                            if (!entryComponent.isActiveAndEnabled)
                                continue;
                            preparation.RecoverEntryFailure();
                            return;
                        }

                        // Without an entry preparation to recover through, return to an extraction base.
                        LocalizationUtilities.ShowAlertFromUITable("RoomNull");
                        var fallbackBaseRoom = CanChangeToExtractionBase(sourceRoomName)
                            ? sourceRoomName
                            : levelConfig.AllRooms.FirstOrDefault(
                                name => levelConfig.GetRoomType(name) == RoomType.ExtractionBase);
                        TryChangeToExtractionBase(fallbackBaseRoom);
                        return;
                    }
                }

                // Preparations run one after another at the player's current position, and the
                // first failure stops the loop and hands recovery to that preparation.
                foreach (var entryComponent in entryComponents)
                {
                    if (entryComponent is not IRoomEntryPreparation preparation
                        || !entryComponent.isActiveAndEnabled)
                    {
                        continue;
                    }

                    var prepared = await preparation.PrepareEntryAsync(
                        Player.Instance.transform.position);
                    if (!IsCurrentRoomTransition(transitionVersion))
                    {
                        ReportRoomTransitionOutcome(RoomTransitionOutcome.Cancelled);
                        return;
                    }
                    if (!prepared)
                    {
                        ReportRoomTransitionOutcome(RoomTransitionOutcome.Failed);
                        preparation.RecoverEntryFailure();
                        return;
                    }
                }
                PersistHubNavigationIfNeeded(roomName);
                // Releasing the pause here and again in finally is harmless, because Dispose only
                // acts once.
                raidEntryPause?.Dispose();
                GameStateEvent.RaiseChangeGameStateEvent(Instance, GameState.Gameplay);
                OnInitRoom?.Invoke();
                if (!IsCurrentRoomTransition(transitionVersion))
                {
                    ReportRoomTransitionOutcome(RoomTransitionOutcome.Cancelled);
                    return;
                }
                // The signal carries both transition versions and both room instance ids, so
                // listeners can pair the room that was left with the room that was entered.
                OnRoomTransitionCommitted?.Invoke(new RoomTransitionCommitSignal(
                    sourceTransitionVersion,
                    transitionVersion,
                    sourceRoomName,
                    sourceRoomInstanceId,
                    currentRoomName,
                    currentRoom ? currentRoom.GetInstanceID() : 0,
                    totalRoomCount,
                    transitionActor,
                    sourceDoorInstanceId));
                // Committed is reported before analytics and entry events. An extraction
                // completion callback therefore runs its bookkeeping before the save in
                // EnterRoomEvents.
                ReportRoomTransitionOutcome(RoomTransitionOutcome.Committed);

                if (!isEditorDebugRoom)
                {
                    POBRunAnalyticsTracker.HandleRunCommitted(
                        analyticsEntryContext,
                        currentRoomName,
                        transitionVersion);
                }
                // Entry events save only when saving is allowed and the transition is still
                // current with an active run. Without entry events, a checkpoint replay waits one
                // frame and then raises only OnAfterEnterRoom.
                if (fireRoomEntryEvents)
                    EnterRoomEvents(allowCheckpointSave && CanSaveCurrentRoomTransition(transitionVersion));
                else if (replayCheckpointAfterEnterRoom)
                {
                    await UniTask.Yield();
                    if (!IsCurrentRoomTransition(transitionVersion))
                    {
                        ReportRoomTransitionOutcome(RoomTransitionOutcome.Cancelled);
                        return;
                    }
                    FireAfterEnterRoom();
                }

                await EnterRoomEffectAsync(transitionProfile, true);
                await WaitForGameplayViewReadyAsync();
                if (!IsCurrentRoomTransition(transitionVersion))
                    return;

                // The cover waits TransitionDuration before fading out, then stops blocking
                // raycasts.
                if (transitionProfile.ShowLoadingCanvas)
                {
                    await loadingCanvas
                        .DOFade(0, transitionProfile.CanvasFadeOutDuration)
                        .SetDelay(transitionProfile.TransitionDuration)
                        .SetEase(transitionProfile.CanvasFadeOutEase)
                        .SetUpdate(true)
                        .SetLink(loadingCanvas.gameObject)
                        .AsyncWaitForCompletion();
                    runStartLoadingFeedbackActive = false;
                    loadingCanvas.blocksRaycasts = false;
                }

                if (!IsCurrentRoomTransition(transitionVersion))
                    return;
                canvas.gameObject.SetActive(false);
                await TweenSlider(false, transitionProfile);
            }
            catch (Exception e)
            {
                ReportRoomTransitionOutcome(RoomTransitionOutcome.Failed);
                Debug.LogException(e);
            }
            finally
            {
                raidEntryPause?.Dispose();
                EndRoomTransitionVisuals(transitionVisualVersion);
            }
        }

        /// <summary>
        /// Active time stops are ended and the time system is reset before any listener runs. The
        /// save happens after OnBeforeEnterRoom and before OnAfterEnterRoom, so the saved state
        /// includes what the before listeners changed.
        /// </summary>
        private void EnterRoomEvents(bool saveInMiddle = false, bool fireAfter = true)
        {
            if (POBTimeManager.TryGetExisting(out var timeManager) && timeManager.HasActiveTimeStop)
                timeManager.ForceEndAllTimeStop();
            if (POBTimeSystem.Instance != null)
                POBTimeSystem.Instance.ResetAll();
            OnBeforeEnterRoom?.Invoke(currentLevel, currentRoom.RoomConfig, totalRoomCount, currentRoomName);
            if (saveInMiddle)
            {
                SaveUtilities.SaveGameAndFlush(false);
                // 无尽 checkpoint 保存：进入新房间时落盘当前状态，确保与 Level Save 一致。
                if (EndlessSystemSwitch.UseNewSystem && CurrentRunMode == GameRunMode.Endless)
                    EndlessUtilities.SaveBlueprintCheckpointAfterRoomSave(Player.Instance.Core, totalRoomCount);
                if (currentLevel == LevelType.BaseShip)
                    SaveUtilities.BackupSaveData();
            }
            OnEnterRoomRemoveBuff?.Invoke();
            if (fireAfter)
            {
                OnAfterEnterRoom?.Invoke(currentLevel, currentRoom.RoomConfig, totalRoomCount, currentRoomName);
            }
            EndlessAchievementBridge.RecordNewEndlessProgress(totalRoomCount);
        }

        private int NextRoomTransitionVersion()
        {
            return ++roomTransitionVersion;
        }

        private bool IsCurrentRoomTransition(int transitionVersion)
        {
            return transitionVersion == roomTransitionVersion;
        }

        private int BeginRoomTransitionVisuals(int transitionVersion)
        {
            // Each start takes a new visual version and marks the stage Active, and the value
            // returned is the one the caller must pass to EndRoomTransitionVisuals.
            var visualVersion = ++roomTransitionVisualVersion;
            roomTransitionVisualTransitionVersion = transitionVersion;
            roomTransitionVisualStage = RoomTransitionVisualStage.Active;
            OnRoomTransitionVisualsStarted?.Invoke(visualVersion);
            return visualVersion;
        }

        private void EndRoomTransitionVisuals(int visualVersion)
        {
            // Ending a visual version that is not the latest, or that has already ended, does
            // nothing, so a late finish from an older transition cannot end the visuals of a newer
            // one.
            if (visualVersion != roomTransitionVisualVersion
                || roomTransitionVisualStage != RoomTransitionVisualStage.Active)
            {
                return;
            }

            roomTransitionVisualStage = RoomTransitionVisualStage.Ended;
            OnRoomTransitionVisualsEnded?.Invoke(visualVersion);
        }

        /// <summary>
        /// No save is made when there is no run mode or the player's gameplay runtime is inactive.
        /// Player.Instance is dereferenced without a null check.
        /// </summary>
        private bool CanSaveCurrentRoomTransition(int transitionVersion)
        {
            return IsCurrentRoomTransition(transitionVersion)
                   && Player.Instance.IsGameplayRuntimeActive
                   && CurrentRunMode != GameRunMode.None;
        }

        /// <summary>
        /// Ends the latest visual version, whichever transition owns it, which is why it is paired
        /// with a version bump in the callers.
        /// </summary>
        private void ResetRoomTransitionVisuals()
        {
            HideRunStartLoadingFeedback();
            POBAssetsUtilities.ClearTransientEntityPresentation();

            if (loadAssets.TransitionFeature)
                loadAssets.TransitionFeature.SetActive(false);
            Shader.SetGlobalFloat(ShaderID.TransitionFeatureActive, 0f);
            EndRoomTransitionVisuals(roomTransitionVisualVersion);
        }

        /// <summary>
        /// Slider 0 is the end value of TweenSlider(true), so the scene is fully covered without
        /// playing the slider fade-in.
        /// </summary>
        private static void ApplyRunStartCoveredTransitionState()
        {
            if (loadAssets.TransitionFeature)
                loadAssets.TransitionFeature.SetActive(true);
            Shader.SetGlobalFloat(ShaderID.TransitionFeatureActive, 1f);
            Shader.SetGlobalFloat(ShaderID.TransitionSlider, 0f);
        }

        public void FireAfterEnterRoom()
        {
            OnAfterEnterRoom?.Invoke(currentLevel, currentRoom.RoomConfig, totalRoomCount, currentRoomName);
        }

        /// <summary>
        /// Closes panels and conversations, turns the transition feature on, and fades the player's
        /// renderers out. The teleport effect is awaited only when the player object is active. A
        /// random clip for the requested room type is then played from its start.
        /// </summary>
        private static async UniTask ExitRoomEffectAsync(
            Animator anim,
            SceneTransitionTimingProfile transitionProfile,
            RoomType requestedRoomType,
            bool playLoadingAnimation = true)
        {
            PanelManager.Instance.CloseAllPanel();
            DialogueManager.StopAllConversations();

            if (loadAssets && loadAssets.TransitionFeature)
                loadAssets.TransitionFeature.SetActive(true);

            var player = Player.Instance;
            if (player)
            {
                if (transitionProfile.PlayTeleportEffect
                    && player.gameObject.activeInHierarchy)
                    await SpawnTeleportEffectAsync(player.transform);
                player.Core.SetRendererFade(1, 0, transitionProfile.SceneFadeOutDuration);
            }

            if (!playLoadingAnimation)
                return;

            var clipNames = sceneConfig.GetTransitionClipNames(requestedRoomType);
            if (clipNames == null || clipNames.Length <= 0)
                return;

            if (!anim || !anim.gameObject.activeInHierarchy)
                return;

            var rnd = UnityEngine.Random.Range(0, clipNames.Length);
            anim.Play(clipNames[rnd], 0, 0);
        }

        /// <summary>
        /// The camera is reset and the gameplay runtime is activated before the camera is restored.
        /// Runtime grants are refreshed only after activation; the renderers then fade in over
        /// SceneFadeInDuration.
        /// </summary>
        private static async UniTask EnterRoomEffectAsync(
            SceneTransitionTimingProfile transitionProfile,
            bool restoreGameplayCamera)
        {
            CameraManager.Instance.ResetMainCameraZoom();

            var player = Player.Instance;
            player.ResetTransientMovementStateForRoomEntry();
            player.ActivateGameplayRuntime();
            if (restoreGameplayCamera)
                RestoreGameplayCameraForCurrentRoom();
            player.RefreshRuntimeGrantsAfterActivation();

            if (transitionProfile.PlayTeleportEffect)
                await SpawnTeleportEffectAsync(player.transform);

            player.Core.SetRendererFade(0, 1, transitionProfile.SceneFadeInDuration);
        }

        private static void RestoreGameplayCameraForCurrentRoom()
        {
            // Transforms are synced after the camera is re-enabled, so 2D physics sees the moved
            // objects before the camera-restored listeners run.
            currentRoom?.EnableGameplayCamera();
            
            Physics2D.SyncTransforms();
            OnAfterGameplayCameraRestored?.Invoke();
        }

        private static async UniTask WaitForGameplayViewReadyAsync()
        {
            // Waits until the PostLateUpdate stage of the player loop, so the room is drawn for at
            // least one frame before the cover fades.
            await UniTask.Yield(PlayerLoopTiming.PostLateUpdate);
        }

        private static async UniTask SpawnTeleportEffectAsync(Transform parent)
        {
            var prefab = await LoadTeleportEffectAsync();
            if (!prefab)
                return;

            // The effect is spawned as a child, two units below the parent's origin.
            AssetsManager.Spawn(prefab, parent)
                .transform.localPosition = Vector3.down * 2;
        }

        /// <summary>
        /// Returns the cached prefab, then waits on any handle already loading, and only then
        /// starts a new load. A handle that finished without a usable result is released and
        /// forgotten, so the next call tries again.
        /// </summary>
        private static async UniTask<GameObject> LoadTeleportEffectAsync()
        {
            if (teleportEffectPrefab)
                return teleportEffectPrefab;

            if (teleportEffectHandle.IsValid())
            {
                await teleportEffectHandle.Task;
                if (
                    teleportEffectHandle.Status == AsyncOperationStatus.Succeeded
                    && teleportEffectHandle.Result)
                {
                    teleportEffectPrefab = teleportEffectHandle.Result;
                    return teleportEffectPrefab;
                }

                Addressables.Release(teleportEffectHandle);
                teleportEffectHandle = default;
            }

            var reference = sceneConfig.TeleportEffectReference;
            if (reference == null || !reference.RuntimeKeyIsValid())
                return null;

            // 加载结束后清空共享任务，失败的加载不会被永久视为可用。
            teleportEffectLoadTask ??= new Cysharp.Threading.Tasks.AsyncLazy<GameObject>(
                () => LoadTeleportEffectInternalAsync(reference));
            try
            {
                return await teleportEffectLoadTask;
            }
            finally
            {
                teleportEffectLoadTask = null;
            }
        }

        /// <summary>
        /// On success the handle is kept in the static field, so the asset stays loaded for reuse.
        /// An exception or an unsuccessful status releases the handle and returns null.
        /// </summary>
        private static async UniTask<GameObject> LoadTeleportEffectInternalAsync(AssetReferenceT<GameObject> reference)
        {
            var handle = Addressables.LoadAssetAsync<GameObject>(reference.RuntimeKey);
            try
            {
                await handle.Task;
            }
            catch (Exception e)
            {
                if (handle.IsValid())
                    Addressables.Release(handle);
                Debug.LogWarning($"[POBSceneManager] Failed to load teleport effect prefab: {e.Message}");
                return null;
            }

            if (handle.Status == AsyncOperationStatus.Succeeded && handle.Result)
            {
                teleportEffectHandle = handle;
                teleportEffectPrefab = handle.Result;
                return teleportEffectPrefab;
            }

            var status = handle.Status;
            var error = handle.OperationException?.Message;
            if (handle.IsValid())
                Addressables.Release(handle);
            Debug.LogWarning(
                $"[POBSceneManager] Failed to load teleport effect prefab: status={status}, error={error}");
            return null;
        }

        /// <summary>
        /// A fade-in runs the slider from 1 to 0 with the scene fade-in settings, and a fade-out
        /// runs it from 0 to 1. Only the fade-out switches the feature off at the end. Both use
        /// unscaled time, and a zero or negative duration sets the end value at once.
        /// </summary>
        private async UniTask TweenSlider(bool fadeIn, SceneTransitionTimingProfile transitionProfile)
        {
            var from = fadeIn ? 1f : 0f;
            var to = fadeIn ? 0f : 1f;
            var duration = fadeIn ? transitionProfile.SceneFadeInDuration : transitionProfile.SceneFadeOutDuration;
            var ease = fadeIn ? transitionProfile.SceneFadeInEase : transitionProfile.SceneFadeOutEase;

            Shader.SetGlobalFloat(ShaderID.TransitionFeatureActive, 1f);
            if (fadeIn)
                loadAssets.TransitionFeature.SetActive(true);

            if (duration <= 0f)
            {
                Shader.SetGlobalFloat(ShaderID.TransitionSlider, to);
                if (!fadeIn)
                {
                    Shader.SetGlobalFloat(ShaderID.TransitionFeatureActive, 0f);
                    loadAssets.TransitionFeature.SetActive(false);
                }
                return;
            }

            await DOTween.To(
                    () => from,
                    v => Shader.SetGlobalFloat(ShaderID.TransitionSlider, v),
                    to,
                    duration)
                .SetEase(ease)
                .SetUpdate(true)
                .OnComplete(() =>
                {
                    if (!fadeIn)
                    {
                        Shader.SetGlobalFloat(ShaderID.TransitionFeatureActive, 0f);
                        loadAssets.TransitionFeature.SetActive(false);
                    }
                })
                .AsyncWaitForCompletion();
        }

        /// <summary>
        /// No save is written without a room name, while an editor debug room is active, in the
        /// menu with no run, or at the base start room with no seed and no run.
        /// </summary>
        private void SaveGame()
        {
            if (string.IsNullOrEmpty(currentRoomName))
                return;
            if (isEditorDebugRoomActive)
                return;
            if (ShouldSkipInactiveMenuSaveOverwrite())
                return;
            if (ShouldSkipStartSceneSaveOverwrite())
                return;

            currentSave.saveLevel = (int)currentLevel;
            currentSave.saveLevelRoomCount = levelRoomCount;
            currentSave.saveTotalRoomCount = totalRoomCount;
            currentSave.saveRoomName = currentRoomName;
            // The doors are trimmed to the window around the current count, so the save never
            // grows with the run length.
            currentSave.saveSelectedDoors = BuildSelectedDoorsSaveSnapshot(selectedDoors, totalRoomCount);
            currentSave.saveSeed = currentSeed;
            currentSave.saveRunMode = CurrentRunMode;
            // A weekly tower flag is saved only while the Tower track is selected and challenge
            // weapons are usable.
            currentSave.saveWeeklyTower = WeeklyChallengeManager.Instance?.CurrentTrack
                                          == WeeklyChallengeTrackType.Tower
                                          && WeeklyTowerChallengeRuntime.CanUseChallengeWeapons;
            currentSave.weeklyTowerRetry = WeeklyTowerChallengeRuntime.CaptureRetry();

            // 仅在存在真实变体选择时写，否则保持为空。
            currentSave.saveVariantChoices = currentBlueprint?.VariantChoices is { Count: > 0 } vc
                ? vc.ToDictionary(kv => (int)kv.Key, kv => kv.Value)
                : new Dictionary<int, string>();
            currentSave.generationDescriptor = currentBlueprint?.GenerationDescriptor;
            currentSave.blueprintHash = currentBlueprint?.BlueprintHash;
            // Non-migrated blueprints save no hybrid hash; any other migration kind, or a missing
            // blueprint, stores the blueprint hash, which may itself be null.
            currentSave.hybridHash = currentBlueprint?.GenerationDescriptor?.Migration == BlueprintV2.MigrationKind.None
                ? null
                : currentBlueprint?.BlueprintHash;
            currentSave.variantDecisionRecords = currentBlueprint?.VariantDecisionLog?
                .Select(VariantDecisionRecord.FromDecision).ToList()
                ?? new List<VariantDecisionRecord>();
            currentSave.selectedWeeklyRules = currentBlueprint?.SelectedWeeklyRules;

            // The commit header is only replaced by a newer commit of the same run.
            if (currentBlueprint?.InitialCommitManifest != null)
            {
                var manifest = currentBlueprint.InitialCommitManifest;
                if (ShouldReplaceRunCommitHeader(currentSave.runCommitHeader, manifest))
                    currentSave.runCommitHeader = CreateRunCommitHeader(manifest);
            }
            if (EndlessSystemSwitch.UseNewSystem
                && CurrentRunMode == GameRunMode.Endless)
                currentSave.endlessCycleCount = EndlessCycleTracker.CycleCount;

            // New-system Endless runs save under a separate key, so they do not overwrite the
            // standard level save.
            SaveUtilities.AddPermKey(
                EndlessSystemSwitch.UseNewSystem
                && CurrentRunMode == GameRunMode.Endless
                    ? SaveUtilities.LevelSaveKeyEndlessNew
                    : SaveUtilities.LevelSaveKey,
                currentSave);
        }

        /// <summary>
        /// An older manifest of the same run is ignored. A newer or equal one replaces the header,
        /// updates the live blueprint's manifest and is offered to the competitive context.
        /// </summary>
        internal void AdoptRunCommitManifest(RunCommitManifest manifest)
        {
            if (manifest == null
                || !ShouldReplaceRunCommitHeader(currentSave.runCommitHeader, manifest))
                return;

            currentSave.runCommitHeader = CreateRunCommitHeader(manifest);
            if (currentBlueprint != null)
                currentBlueprint.InitialCommitManifest = manifest;
            CompetitiveRunContext.Current?.TryAdoptCommit(manifest);
        }

        /// <summary>
        /// Example: a header for run X at sequence 5 is kept for manifest X at 4 and replaced for X
        /// at 5 or 6. A manifest for another run id always replaces it.
        /// </summary>
        internal static bool ShouldReplaceRunCommitHeader(
            RunCommitHeader currentHeader,
            RunCommitManifest manifest)
        {
            return manifest != null && (
                currentHeader == null
                || !StringComparer.Ordinal.Equals(currentHeader.RunId, manifest.RunId)
                || currentHeader.CommitSequence <= manifest.CommitSequence);
        }

        private static RunCommitHeader CreateRunCommitHeader(
            RunCommitManifest manifest)
        {
            return new RunCommitHeader
            {
                RunId = manifest.RunId,
                CheckpointId = manifest.CheckpointId,
                CommitSequence = manifest.CommitSequence,
                RunCommitHash = manifest.RunCommitHash,
                State = manifest.State,
            };
        }

        /// <summary>
        /// Skips saving while the player is parked in the menu with no run, so the menu state does
        /// not overwrite the slot.
        /// </summary>
        private static bool ShouldSkipInactiveMenuSaveOverwrite()
        {
            var player = Player.Instance;
            return CurrentRunMode == GameRunMode.None
                   && player != null
                   && player.gameObject != null
                   && !player.IsGameplayRuntimeActive;
        }

        /// <summary>
        /// 保留“开场即退”跳过保存默认存档的语义：无种子、无进行中的局、
        /// 位于基地起始房间时不覆盖存档。
        /// </summary>
        private bool ShouldSkipStartSceneSaveOverwrite()
        {
            if (!string.IsNullOrEmpty(currentSeed))
                return false;
            if (CurrentRunMode != GameRunMode.None)
                return false;
            if (currentLevel != LevelType.BaseShip)
                return false;
            return string.IsNullOrEmpty(currentRoomName) || currentRoomName == baseRoom;
        }

        public void ResumeCurrentSlotGame()
        {
            POBUtilities.POBUniTaskRunner.Run(ResumeCurrentSlotGameAsync, nameof(ResumeCurrentSlotGame));
        }

        public void StartGame()
        {
            POBUtilities.POBUniTaskRunner.Run(StartGameAsync, nameof(StartGame));
        }

        /// <summary>
        /// The slot is switched before the runtime is loaded. A failed switch only shows an alert
        /// and leaves the current session and save as they are.
        /// </summary>
        private async UniTask ResumeCurrentSlotGameAsync()
        {
            if (!SaveUtilities.SwitchSlot(SaveUtilities.CurrentSlotIndex))
            {
                // 槽位切换失败,告知并保留当前会话/存档,不进入空基地。
                LocalizationUtilities.ShowAlertFromUITable("SaveOperationFailed");
                return;
            }

            var runtimeReady = false;
            await StartupLoadingProfiler.ProfileAsync(
                "ResumeAwaitRunStartRuntime",
                async () => runtimeReady = await EnsureGameplayRuntimeReadyForStartAsync(nameof(ResumeCurrentSlotGame)));
            if (!runtimeReady)
                return;

            await StartGameAfterSlotPreparedAsync();
        }

        private async UniTask StartGameAsync()
        {
            if (!await EnsureGameplayRuntimeReadyForStartAsync(nameof(StartGame)))
                return;

            await StartGameAfterSlotPreparedAsync();
        }

        /// <summary>
        /// Exceptions are logged with the caller's name and turned into false, and the callers then
        /// stop quietly.
        /// </summary>
        private static async UniTask<bool> EnsureGameplayRuntimeReadyForStartAsync(string caller)
        {
            try
            {
                await POBAssets.LoadDeferredStartupConfigsAsync();
                await POBAssets.EnsureRunStartRuntimeReadyAsync();
                return true;
            }
            catch (Exception e)
            {
                Debug.LogError($"[POBSceneManager] Failed to prepare gameplay runtime for {caller}: {e.Message}\n{e.StackTrace}");
                return false;
            }
        }

        public void StartGameAfterSlotPrepared()
        {
            POBUtilities.POBUniTaskRunner.Run(StartGameAfterSlotPreparedAsync, nameof(StartGameAfterSlotPrepared));
        }

        /// <summary>
        /// Prepares and enters the saved game for the current slot. It loads and normalizes the
        /// level save, runs run-to-hub recovery, branches to the weekly tower, settles the endless,
        /// weekly and extraction resume states, verifies the blueprint, and finally changes to the
        /// chosen room.
        /// </summary>
        private async UniTask StartGameAfterSlotPreparedAsync()
        {
            CompetitiveRunContext.Clear();
            preparedExtractionResumeAnalyticsEntryContext = null;
            if (Player.Instance == null)
            {
                Debug.LogError($"[POBSceneManager] {nameof(StartGameAfterSlotPrepared)} called before gameplay runtime was ready.");
                HideRunStartLoadingFeedback();
                return;
            }

            await POBAssets.EnsureGameplayDataReadyAsync();
            isEditorDebugRoomActive = false;
            // New-system legacy slot handling can block the start; when it does, nothing else
            // runs.
            if (!await HandleLegacyEndlessSlotsBeforeLoadAsync())
            {
                return;
            }
            POBAssetsUtilities.ClearTransientEntityPresentation();
            Player.Instance.ParkForMenuRuntime();
            POBAssets.SetNewVersion(false);
            RunCompletionEvent.ResetForNewRun();
            currentSave = SaveUtilities.GetCachedLevelSaveOrLoadForCurrentSystem(true);
            var hasEndlessCompanionSave =
                SaveUtilities.HasEndlessCompanionSaveForCurrentSlot();
            currentSave = SaveUtilities.NormalizeLegacyStandardRunMode(
                currentSave,
                RoomTypeFromLevelSave,
                hasEndlessCompanionSave,
                nameof(StartGameAfterSlotPrepared));
            // A valid hub navigation record may stand in for the level save when no run is active.
            var hasHubSave = HubNavigationService.TryBuildLevelSave(
                IsValidHubRoom,
                out var hubSave);
            var weeklySavedCurrentRoom = WeeklyChallengeMenuGate.IsSupportedPlatform
                && WeeklyTowerChallengeRuntime.IsSavedTowerContext(currentSave);
            var weeklyInterruptedToLobby = weeklySavedCurrentRoom
                && currentSave.saveRunMode == GameRunMode.WeeklyChallenge;
            var weeklyRetry = currentSave.weeklyTowerRetry?.Copy();
            var towerLobbyRoom = weeklySavedCurrentRoom
                ? levelConfig.GetUniqueRoom(RoomType.RoomTower)
                : null;
            // Recovery gets the tower lobby for weekly tower saves and the hub room otherwise. If
            // recovery cannot continue, the original save is kept, an alert is shown, and the
            // start stops.
            var recovery = SaveUtilities.RecoverCurrentRunToHubBeforeLoad(
                currentSave,
                baseRoom,
                weeklySavedCurrentRoom
                    ? towerLobbyRoom
                    : hasHubSave ? hubSave.saveRoomName : null,
                weeklyInterruptedToLobby);
            if (!recovery.CanContinue)
            {
                Debug.LogError(
                    $"[Save][RunToHubRecovery] Slot {SaveUtilities.CurrentSlotIndex} " +
                    $"recovery failed; original save preserved. {recovery.Error}");
                LocalizationUtilities.ShowAlertFromUITable("ProtectedSaveRepairFailed");
                HideRunStartLoadingFeedback();
                return;
            }
            if (recovery.WasRepaired)
            {
                currentSave = recovery.LevelSave;
                Debug.LogWarning(
                    $"[Save][RunToHubRecovery] Slot {SaveUtilities.CurrentSlotIndex} " +
                    $"was repaired to hub before LoadGameEvent. " +
                    $"Trigger={recovery.Trigger}, " +
                    $"Evidence='{recovery.EvidenceDirectory}'.");
                // Weekly saves that can no longer be supported are repaired to the hub, and the
                // weekly and competitive state is reset to match.
                if (recovery.Trigger ==
                    RunToHubRecoveryTrigger.LegacyWeeklyUnsupported)
                {
                    WeeklyChallengeManager.Instance?.ResetRunState();
                    CompetitiveRunContext.Clear();
                    LocalizationUtilities.ShowAlertFromUITable("LegacyWeeklySaveRecovered");
                    Debug.LogWarning("[Save][RecoveryDiagnostic] reason=legacy_weekly_unsupported_to_hub");
                }
            }

            // Weekly tower saves take their own path and never reach the blueprint resume below.
            if (weeklySavedCurrentRoom)
            {
                await ResumeWeeklyTowerAsync(towerLobbyRoom, weeklyRetry, weeklyInterruptedToLobby);
                return;
            }

            currentSeed = currentSave.saveSeed;
            CurrentRunMode = currentSave.saveRunMode;

            EndlessSaveData persistedEndlessSave = EndlessUtilities.PeekPersistedEndlessSave();
            var hasSlotResources = SaveUtilities.SlotHasResources();
            var startingFreshTutorial = false;
            var shouldRepairMaintenanceEndlessResume = true;
            string maintenanceEndlessMessage = null;

            // New-system Endless saves whose companion endless save is missing get one repair
            // attempt from the level save. If it fails, the failure message is kept for the resume
            // decision.
            if (EndlessSystemSwitch.UseNewSystem
                && currentSave.saveRunMode == GameRunMode.Endless
                && persistedEndlessSave == null)
            {
                var repair = EndlessUtilities.TryRepairMissingEndlessSaveFromLevelSave(currentSave);

                shouldRepairMaintenanceEndlessResume = repair.Success;
                maintenanceEndlessMessage = repair.Message;
                if (repair.Success)
                    persistedEndlessSave = repair.Data;
            }

            var resumeDecision = EndlessResumeDecision.Resolve(
                EndlessSystemSwitch.UseNewSystem,
                currentSave,
                persistedEndlessSave,
                RoomTypeFromLevelSave,
                shouldRepairMaintenanceEndlessResume);
            if (resumeDecision.Kind == EndlessResumeKind.CompanionNotReconstructable)
            {
                HandleBlueprintResumeFailure(
                    maintenanceEndlessMessage
                    ?? "Endless companion is missing and no certified same-commit shadow exists.");
                return;
            }

            var fallbackToBaseFromInvalidEndlessCheckpoint = false;

            var repairNewEndlessCheckpointBeforeConfigValidation =
                resumeDecision.Kind == EndlessResumeKind.RepairNewEndlessCheckpoint;
            var resumeNewEndlessCheckpoint =
                resumeDecision.Kind == EndlessResumeKind.ResumeNewEndlessCheckpoint
                || repairNewEndlessCheckpointBeforeConfigValidation;

            // With no run to continue, a slot that has a hub record or any resources starts from
            // that hub record or a fresh hub save at the base room.
            if (resumeDecision.Kind == EndlessResumeKind.NormalContinue
                && CurrentRunMode == GameRunMode.None
                && (hasHubSave || hasSlotResources))
            {
                currentSave = hasHubSave
                    ? hubSave
                    : HubNavigationService.CreateHubLevelSave(baseRoom);
                currentSeed = currentSave.saveSeed;
                CurrentRunMode = currentSave.saveRunMode;
            }

            var roomMissing = string.IsNullOrEmpty(currentSave.saveRoomName);
            var roomInvalid = !roomMissing && !levelConfig.AllRooms.Contains(currentSave.saveRoomName);
            // Loadability is checked only for a room name that exists in the config, so the
            // asynchronous check is skipped for missing or unknown names.
            var roomUnloadable = !roomMissing && !roomInvalid
                && !await RoomUtility.EnsureRoomLoadableAsync(currentSave.saveRoomName);
            // An invalid endless checkpoint sends the player to the base room without clearing the
            // stored save, and the counters passed to ChangeRoom below are forced to 0.
            if (resumeDecision.Kind == EndlessResumeKind.FallbackToBase)
            {
                Debug.LogWarning($"[Endless][Resume] 新版无尽 checkpoint 不完整或不一致，保留存档并回退到基地: " +
                    $"SlotIndex={SaveUtilities.CurrentSlotIndex}, " +
                    $"saveRoomName='{currentSave.saveRoomName}', hasEndlessSave={persistedEndlessSave != null}");
                EndlessUtilities.SetCheckpointRestoreMode(false);
                POBRunAnalyticsTracker.SuspendPersistedRunBeforeModeClear("quit_to_menu");
                CurrentRunMode = GameRunMode.None;
                currentRoomIsEndlessCycleBoundary = false;
                currentSeed = null;
                currentRoomName = baseRoom;
                currentLevel = LevelType.BaseShip;
                currentSave.saveLevel = (int)LevelType.BaseShip;
                currentSave.saveLevelRoomCount = 0;
                currentSave.saveTotalRoomCount = 0;
                currentSave.saveRoomName = baseRoom;
                currentSave.saveSeed = null;
                currentSave.saveRunMode = GameRunMode.None;
                currentSave.saveSelectedDoors = new Dictionary<int, DoorInfo>();
                currentSave.saveVariantChoices = new Dictionary<int, string>();
                fallbackToBaseFromInvalidEndlessCheckpoint = true;
            }
            else if (roomMissing || roomInvalid || roomUnloadable)
            {
                // 有资源 → 玩家有真实中断局 → 清 LevelSave 并回基地。
                // 无资源 (全新槽) → 送进教程而不是基地。
                if (hasSlotResources)
                {
                    Debug.LogWarning($"[SaveDiag] 存档房间无效，回退到基地: " +
                        $"SlotIndex={SaveUtilities.CurrentSlotIndex}, " +
                        $"saveRoomName='{currentSave.saveRoomName}', saveLevel={currentSave.saveLevel}");
                    POBRunAnalyticsTracker.EndPersistedRunBeforeClear(
                        POBRunTerminationFact.Abandon("abandon_to_base"));
                    SaveUtilities.ClearSessionKeysAndFlush();
                    currentRoomName = baseRoom;
                    currentLevel = LevelType.BaseShip;
                }
                else
                {
                    startingFreshTutorial = true;
                    CurrentRunMode = GameRunMode.Tutorial;
                    currentRoomName = levelConfig.StartRooms[LevelType.Tutorial];
                    currentLevel = (LevelType)currentSave.saveLevel;
                }
            }
            else
            {
                currentRoomName = currentSave.saveRoomName;
                currentLevel = (LevelType)currentSave.saveLevel;
            }

            // 周挑战存档不再对应当前周时，重置会话并回基地。
            if (CurrentRunMode == GameRunMode.WeeklyChallenge)
            {
                var weeklyManager = WeeklyChallengeManager.Instance;
                if (!WeeklyChallengeMenuGate.IsSupportedPlatform
                    || weeklyManager == null
                    || !weeklyManager.IsReady
                    || !weeklyManager.MatchesCurrentWeek(currentSeed))
                {
                    Debug.LogWarning("[WeeklyChallenge] Saved run no longer matches the active weekly challenge. Resetting session state.");
                    CurrentRunMode = GameRunMode.None;
                    currentRoomIsEndlessCycleBoundary = false;
                    POBRunAnalyticsTracker.EndPersistedRunBeforeClear(
                        POBRunTerminationFact.Abandon("abandon_to_base"));
                    SaveUtilities.ClearSessionKeysAndFlush();
                    currentSeed = null;
                    currentRoomName = baseRoom;
                    currentLevel = LevelType.BaseShip;
                }
            }

            if (resumeNewEndlessCheckpoint)
            {
                CurrentRunMode = GameRunMode.Endless;
                EndlessCycleTracker.SetCycle(currentSave.endlessCycleCount);
            }

            // Commit/hash verification must finish before room entry.
            if (!TryPrepareCertifiedBlueprintResume(resumeNewEndlessCheckpoint))
                return;
            var extractionResumeAnalyticsEntryContext = preparedExtractionResumeAnalyticsEntryContext;
            preparedExtractionResumeAnalyticsEntryContext = null;
            if (resumeNewEndlessCheckpoint)
                persistedEndlessSave = EndlessUtilities.PeekPersistedEndlessSave();

            // The legacy endless checkpoint is resumed only when the new system is off.
            var shouldResumeLegacyEndlessCheckpoint = !EndlessSystemSwitch.UseNewSystem
                && ShouldResumeEndlessCheckpoint(currentSave);
            var checkpointRestorePrepared = false;
            if (resumeNewEndlessCheckpoint)
            {
                CurrentRunMode = GameRunMode.Endless;
                EndlessUtilities.SetCheckpointRestoreMode(true);
                EndlessUtilities.TryActivateLoadedEndlessSave(persistedEndlessSave);
                EndlessUtilities.PrepareCheckpointRestore(Player.Instance.Core);
                checkpointRestorePrepared = true;
                SaveUtilities.FlushDirtyOnly();
            }
            else if (shouldResumeLegacyEndlessCheckpoint)
            {
                CurrentRunMode = GameRunMode.Endless;
                EndlessUtilities.SetCheckpointRestoreMode(true);
                if (EndlessUtilities.TryLoadEndlessSave())
                {
                    EndlessUtilities.PrepareCheckpointRestore(Player.Instance.Core);
                    checkpointRestorePrepared = true;
                    SaveUtilities.FlushDirtyOnly();
                }
                else
                    EndlessUtilities.SetCheckpointRestoreMode(false);
            }
            else
                EndlessUtilities.SetCheckpointRestoreMode(false);

            if (EndlessSystemSwitch.UseNewSystem
                && CurrentRunMode == GameRunMode.Endless
                && !EndlessConfigHealthCheck.Validate(
                    ConfigInitSingleton<EndlessConfig>.Current,
                    out var health))
            {
                await HandleInvalidEndlessConfigFallbackAsync(health);
            }

            // When a checkpoint restore was prepared, entry events are skipped on load, because
            // the endless replay raises only the after-enter event; the full events still fire if
            // the run mode has been reset to None.
            var fireRoomEntryEventsOnLoad = !checkpointRestorePrepared
                                            || CurrentRunMode == GameRunMode.None;
            RoomUtility.ProtectRoomCacheKey(currentRoomName);

            // Saved weapons and mods are preloaded, and the room preload is started, before the
            // load events fire, so listeners find the data they need.
            await WeaponDataProvider.PreloadSavedWeaponsForCurrentSlotAsync();
            await WeaponModDataProvider.PreloadSavedWeaponModsForCurrentSlotAsync();
            RoomUtility.PreLoadRoom(currentRoomName);
            
            LoadGameEvent.Trigger();
            LoadPlayerEvent.Trigger();
            if (CurrentRunMode is GameRunMode.Tutorial or GameRunMode.Training)
                DifficultyPanel.ReapplyRunDifficulty();
            if (CurrentRunMode == GameRunMode.WeeklyChallenge
                && WeeklyChallengeManager.Instance != null)
            {
                WeeklyChallengeManager.Instance.RestoreRunState();
            }
            
            // The analytics context comes from extraction resume when present. Otherwise it is
            // Fresh for a new tutorial, none without a run, and Resume for every other run.
            ChangeRoom(currentLevel, currentRoomName,
                fallbackToBaseFromInvalidEndlessCheckpoint
                    ? 0
                    : currentSave.saveLevelRoomCount,
                fallbackToBaseFromInvalidEndlessCheckpoint
                    ? 0
                    : currentSave.saveTotalRoomCount,
                gameState: GameState.Wait,
                fireRoomEntryEvents: fireRoomEntryEventsOnLoad,
                replayCheckpointAfterEnterRoom: checkpointRestorePrepared
                    && CurrentRunMode == GameRunMode.Endless,
                analyticsEntryContext: extractionResumeAnalyticsEntryContext
                    ?? (startingFreshTutorial
                        ? POBRunEntryAnalyticsContext.ForIntent(POBRunEntryIntent.Fresh)
                        : CurrentRunMode == GameRunMode.None
                            ? null
                            : POBRunEntryAnalyticsContext.ForIntent(POBRunEntryIntent.Resume)));
        }

        /// <summary>
        /// Puts the player in the weekly tower lobby, or at the saved retry room when an
        /// interrupted run's retry matches the current tower plan. A failed or rejected retry falls
        /// back to the lobby.
        /// </summary>
        private async UniTask ResumeWeeklyTowerAsync(
            string lobbyRoom,
            WeeklyTowerRetryData retry,
            bool interruptedRun)
        {
            var slotIndex = SaveUtilities.CurrentSlotIndex;
            var weeklyManager = WeeklyChallengeManager.Instance;
            weeklyManager?.ResetRunState();
            weeklyManager?.SelectTrack(WeeklyChallengeTrackType.Tower);
            ClearLoadedRunIdentity();
            CurrentRunMode = GameRunMode.None;
            currentRoomIsEndlessCycleBoundary = false;
            var exactRetry = interruptedRun && retry != null && retry.Matches(weeklyManager?.TowerPlan);
            currentRoomName = exactRetry ? retry.RoomId : lobbyRoom;
            currentLevel = LevelType.Level_1;
            Player.Instance.ClearTransientRunStateForNewRun();
            Player.Instance.UltimateState.HandleRestart();
            RoomUtility.ProtectRoomCacheKey(currentRoomName);
            // Loading saved weapons can suspend; stop if the slot or room transition changed meanwhile.
            var weeklyTowerResumeTransitionVersion = roomTransitionVersion;
            await WeaponDataProvider.PreloadSavedWeaponsForCurrentSlotAsync();
            if (slotIndex != SaveUtilities.CurrentSlotIndex
                || weeklyTowerResumeTransitionVersion != roomTransitionVersion)
                return;
            LoadGameEvent.Trigger();
            LoadPlayerEvent.Trigger();
            Player.Instance.Heal(true);

            if (exactRetry)
            {
                try
                {
                    if (await WeeklyTowerChallengeRuntime.RetryFromSaveAsync(retry))
                        return;
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[WeeklyTower][Retry] Restart rejected: {ex.Message}");
                }
            }

            // A changed run mode after the retry attempt means a run has already begun, so the
            // lobby change is skipped.
            if (slotIndex != SaveUtilities.CurrentSlotIndex
                || weeklyTowerResumeTransitionVersion != roomTransitionVersion
                || CurrentRunMode != GameRunMode.None)
                return;
            currentRoomName = lobbyRoom;
            // The alert fires only when the lobby entry commits for the same slot after an
            // interrupted run.
            void ReportLegacyRetryInlayFallbackIfOpeningAttemptCommits(RoomTransitionOutcome outcome)
            {
                // Only an interrupted run that lands in the lobby reports the fallback.
                if (interruptedRun
                    && outcome == RoomTransitionOutcome.Committed
                    && slotIndex == SaveUtilities.CurrentSlotIndex
                    && currentRoomName == lobbyRoom)
                {
                    LocalizationUtilities.ShowAlertFromUITable("WeeklyTowerRetryUnavailable");
                }
            }

            ChangeRoom(
                LevelType.Level_1,
                lobbyRoom,
                1,
                1,
                roomTransitionCompleted: ReportLegacyRetryInlayFallbackIfOpeningAttemptCommits);
        }

        /// <summary>
        /// The live blueprint is preferred, then the save, and an empty string is returned when
        /// neither has a value.
        /// </summary>
        internal string GetAnalyticsRunId()
        {
            return currentBlueprint?.GenerationDescriptor?.RunId
                ?? currentSave?.generationDescriptor?.RunId
                ?? string.Empty;
        }

        internal string GetAnalyticsSeed()
        {
            return currentSeed ?? currentSave?.saveSeed ?? string.Empty;
        }

        internal void GetAnalyticsCheckpoint(out string checkpointId, out long commitSequence)
        {
            checkpointId = currentSave?.runCommitHeader?.CheckpointId ?? string.Empty;
            commitSequence = currentSave?.runCommitHeader?.CommitSequence ?? 0;
        }

        /// <summary>
        /// Extraction runs are prepared separately, and runs without a seed need no blueprint.
        /// Basic and weekly saves first go through standard recovery and, if that fails, automatic
        /// repair. The blueprint is then rebuilt through the migration coordinator and restored
        /// into the competitive context, and the seed and doors are normalized from it.
        /// </summary>
        private bool TryPrepareCertifiedBlueprintResume(bool resumeNewEndlessCheckpoint)
        {
            if (CurrentRunMode == GameRunMode.Extraction)
                return TryPrepareExtractionResume();

            if (string.IsNullOrEmpty(currentSeed))
                return true;
            var endlessConfig = ConfigInitSingleton<EndlessConfig>.Current;
            if (levelConfig == null || endlessConfig == null)
            {
                HandleBlueprintResumeFailure(
                    "LevelConfig or EndlessConfig is unavailable.");
                return false;
            }

            var recoveryBaseKey = resumeNewEndlessCheckpoint
                ? SaveUtilities.LevelSaveKeyEndlessNew
                : SaveUtilities.LevelSaveKey;
            if (!resumeNewEndlessCheckpoint
                && (currentSave.saveRunMode == GameRunMode.Basic
                    || currentSave.saveRunMode == GameRunMode.WeeklyChallenge))
            {
                // Standard recovery first; if it fails, try the preview-gated automatic repair.
                if (!SaveUtilities.TryRecoverStandardLevelSave(
                    currentSave, recoveryBaseKey, out var recovered, out var recoveryError)
                    && !TryAutoRepairStandardBlueprintResume(recoveryBaseKey, currentSave,
                        recoveryError, out recovered, out recoveryError))
                {
                    HandleBlueprintResumeFailure(recoveryError);
                    return false;
                }

                currentSave = recovered;
                currentSeed = currentSave.saveSeed;
            }

            var snapshot = BlueprintV2.BlueprintContentSnapshotBuilder.Build(
                levelConfig, endlessConfig, currentSave.selectedWeeklyRules);
            var store = new SaveUtilities.Es3RunCommitStore(recoveryBaseKey);
            var resume = RunMigrationCoordinator.ResumeOrBegin(currentSave, snapshot, store);
            if (!resume.Success || resume.Generation?.Blueprint == null)
            {
                HandleBlueprintResumeFailure(resume.Error ?? "Blueprint resume did not produce a trusted Blueprint.");
                return false;
            }

            currentBlueprint = resume.Generation.Blueprint;
            if (!CompetitiveRunBootstrap.TryRestore(resume.Generation, currentSave, out var restoreError))
            {
                HandleBlueprintResumeFailure(restoreError);
                return false;
            }
            if (currentSave.saveRunMode == GameRunMode.WeeklyChallenge
                && (WeeklyChallengeManager.Instance == null
                    || !WeeklyChallengeManager.Instance.TryRestoreSelectedRuleSet(
                        currentSave.selectedWeeklyRules)))
            {
                HandleBlueprintResumeFailure(
                    "Saved weekly rule set does not match the active certified cycle.");
                return false;
            }
            // The seed is re-encoded from the rebuilt blueprint, so the save and the session hold
            // the same encoded form as a new run.
            currentSeed = TALVOLIX.TALVOLIXSeedUtility.Encode(currentBlueprint.RawSeed, true);
            currentSave.saveSeed = currentSeed;
            // Doors are trimmed to the saved count's window and written back, so the live
            // dictionary and the save share the same trimmed instance.
            selectedDoors = BuildSelectedDoorsSaveSnapshot(
                currentSave.saveSelectedDoors, currentSave.saveTotalRoomCount);
            currentSave.saveSelectedDoors = selectedDoors;
            return true;
        }

        private bool TryPrepareExtractionResume()
        {
            // An unknown or missing room becomes StartRoom, which matches neither route and so
            // takes the fallback.
            var savedRoomType = levelConfig != null
                && !string.IsNullOrEmpty(currentRoomName)
                && levelConfig.AllRooms.Contains(currentRoomName)
                    ? levelConfig.GetRoomType(currentRoomName)
                    : RoomType.StartRoom;
            var savedRoute = savedRoomType switch
            {
                RoomType.ExtractionBase
                    => ExtractionRoomRoute.CreateBaseRoute(currentRoomName),
                RoomType.ExtractionRaid
                    => ExtractionRoomRoute.CreateRaidRoute(currentRoomName),
                _ => null,
            };
            // Both outcomes return true. A route that cannot be restored goes back to the main
            // base with zero counters and no run identity, instead of blocking the start.
            if (savedRoute == null
                || !ExtractionResumeRuntimeBridge.TryPrepare(
                    savedRoute,
                    out var runtimePreparation))
            {
                Debug.LogWarning(
                    "[Extraction][Resume] Saved route could not be restored; returning to the main base. " +
                    $"SlotIndex={SaveUtilities.CurrentSlotIndex}, room='{currentRoomName}'.");
                ExtractionRouteRuntime.ReturnToMainBase();
                ExtractionRouteRuntime.RequestCharacterProjectionClear(Player.Instance);
                CurrentRunMode = GameRunMode.None;
                currentRoomName = baseRoom;
                currentLevel = LevelType.BaseShip;
                ClearLoadedRunIdentity();
                currentSave.saveLevel = (int)currentLevel;
                currentSave.saveLevelRoomCount = 0;
                currentSave.saveTotalRoomCount = 0;
                currentSave.saveRoomName = currentRoomName;
                currentSave.saveRunMode = CurrentRunMode;
                return true;
            }

            // A restored route keeps only the resolved room and level; counters are zeroed and the
            // run identity is cleared.
            CurrentRunMode = GameRunMode.Extraction;
            currentRoomIsEndlessCycleBoundary = false;
            currentRoomName = runtimePreparation.ResolvedRoute.RoomName;
            currentLevel = runtimePreparation.ResolvedRoute.Level;
            preparedExtractionResumeAnalyticsEntryContext = runtimePreparation.AnalyticsEntryContext;
            ClearLoadedRunIdentity();
            currentSave.saveLevel = (int)currentLevel;
            currentSave.saveLevelRoomCount = 0;
            currentSave.saveTotalRoomCount = 0;
            currentSave.saveRoomName = currentRoomName;
            currentSave.saveRunMode = CurrentRunMode;
            Player.Instance?.EnterExtractionRouteIsolation();
            return true;
        }

        /// <summary>
        /// Route resume restores one explicit room coordinate but deliberately does
        /// not restore a completed base generation.  Clearing both the live session
        /// and long-lived LevelSave prefix prevents any automatic continuation into
        /// Standard/Endless from reusing the previous run's commit or variant state.
        /// </summary>
        internal void ClearLoadedRunIdentity()
        {
            currentSeed = null;
            currentBlueprint = null;
            selectedDoors ??= new Dictionary<int, DoorInfo>();
            selectedDoors.Clear();

            currentSave.saveSeed = null;
            currentSave.saveSelectedDoors = new Dictionary<int, DoorInfo>();
            currentSave.saveVariantChoices = new Dictionary<int, string>();
            currentSave.generationDescriptor = null;
            currentSave.blueprintHash = null;
            currentSave.hybridHash = null;
            currentSave.runCommitHeader = null;
            currentSave.variantDecisionRecords =
                new List<VariantDecisionRecord>();
            currentSave.migrationState = null;
            currentSave.selectedWeeklyRules = null;
            currentSave.saveWeeklyTower = false;
            currentSave.weeklyTowerRetry = null;
            currentSave.savePreferHubOverEndlessCheckpoint = false;
            currentSave.endlessCycleCount = 0;
        }

        /// <summary>
        /// Repair is attempted only when slot health is RepairableNonCompetitive, the failure is
        /// repairable, the journal is clean, there are no artifacts, the ledger is readable, and
        /// the save's run id matches. A dry run must agree on the run id before the repair is
        /// applied, and the repaired save must then pass standard recovery.
        /// </summary>
        private bool TryAutoRepairStandardBlueprintResume(string levelSaveKey,
            LevelSaveData activeSave,
            string initialRecoveryError,
            out LevelSaveData recovered,
            out string error)
        {
            recovered = activeSave;
            error = initialRecoveryError;
            var health = SaveUtilities.AnalyzeCurrentSlotHealth(levelSaveKey);
            var resumableRunId = activeSave?.generationDescriptor?.RunId;
            var repairableOutcome =
                health.RunRecoveryFailure == RunRecoveryFailureReason.NoCompleteCommit
                || (health.RunRecoveryFailure == RunRecoveryFailureReason.None
                    && health.RunRecoveryKind == RunRecoveryKind.PreviousCompleteAndRevoke
                    && health.RequiresIntegrityDowngrade);
            if (health.Status != SlotSaveHealthStatus.RepairableNonCompetitive
                || !repairableOutcome
                || health.JournalState != SlotTransactionState.Cleaned
                || health.ArtifactCount != 0
                || !health.LedgerReadable
                || string.IsNullOrEmpty(resumableRunId)
                || !StringComparer.Ordinal.Equals(health.RunId, resumableRunId))
                return false;

            var preview = SaveUtilities.DryRunCurrentStandardSlotRepair();
            if (!preview.CanRepair
                || !StringComparer.Ordinal.Equals(preview.RunId, resumableRunId))
            {
                error = initialRecoveryError +
                    " Automatic noncompetitive repair was rejected: " +
                    (preview.Reason ?? "repair identity mismatch");
                return false;
            }

            var repair = SaveUtilities.ApplyCurrentStandardSlotRepair();
            if (!repair.Success || repair.RepairedLevelSave == null)
            {
                error = initialRecoveryError +
                    " Automatic noncompetitive repair failed: " +
                    (repair.Error ?? "no repaired LevelSave was produced");
                return false;
            }

            if (!SaveUtilities.TryRecoverStandardLevelSave(
                    repair.RepairedLevelSave,
                    levelSaveKey,
                    out recovered,
                    out var recoveryError))
            {
                error = "Automatic noncompetitive repair did not produce a certified resume: " + recoveryError;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Blocks writes to the slot as read-only, clears the blueprint, doors, seed and run mode,
        /// and goes to the start scene. The saved data is not modified.
        /// </summary>
        private void HandleBlueprintResumeFailure(string reason)
        {
            var health = SaveUtilities.AnalyzeCurrentSlotHealth();
            SlotWriteGuard.Protect(
                SaveUtilities.CurrentSlotIndex,
                SlotWriteBlockReason.ReadOnlyIntegrityFailure,
                reason);
            Debug.LogError(
                $"[Blueprint][Resume] Certified resume failed closed; source save was preserved. " +
                $"SlotIndex={SaveUtilities.CurrentSlotIndex}, reason={reason}. " +
                $"Health=({health.ToDiagnosticSummary()}). " +
                "Automatic repair could not produce a certified resume; the slot remains read-only.");
            currentBlueprint = null;
            selectedDoors ??= new Dictionary<int, DoorInfo>();
            selectedDoors.Clear();
            currentSeed = null;
            POBRunAnalyticsTracker.SuspendPersistedRunBeforeModeClear("quit_to_menu");
            CurrentRunMode = GameRunMode.None;
            currentRoomIsEndlessCycleBoundary = false;
            EndlessUtilities.SetCheckpointRestoreMode(false);
            HideRunStartLoadingFeedback();
            ChangeToStartScene();
        }

        /// <summary>
        /// Only used when the new endless system is off. A continuable endless save resumes only
        /// when the saved room resolves to an Endless room or a Shop.
        /// </summary>
        private bool ShouldResumeEndlessCheckpoint(LevelSaveData save)
        {
            if (EndlessSystemSwitch.UseNewSystem)
                return false;
            if (!EndlessUtilities.TryGetContinuableEndlessSave(
                save,
                ResolveSavedRoomType,
                out var endlessSave))
            {
                return false;
            }

            var savedRoomType = ResolveSavedRoomType(save.saveRoomName);
            return savedRoomType == RoomType.EndlessRoom || savedRoomType == RoomType.Shop;

            RoomType ResolveSavedRoomType(string roomName)
            {
                if (string.IsNullOrEmpty(roomName) || !levelConfig.AllRooms.Contains(roomName))
                    return RoomType.StartRoom;
                return EndlessUtilities.ResolveEndlessRoomType(
                    roomName,
                    levelConfig.GetRoomType);
            }
        }

        /// <summary>
        /// A room entered through a door of type CycleEndRoom is reported as CycleEndRoom, even if
        /// the config gives it another type. Unknown names become StartRoom.
        /// </summary>
        private RoomType RoomTypeFromLevelSave(string roomName)
        {
            if (string.IsNullOrEmpty(roomName) || !levelConfig.AllRooms.Contains(roomName))
                return RoomType.StartRoom;

            var roomType = levelConfig.GetRoomType(roomName);
            if (roomType != RoomType.StartRoom
                && EndlessUtilities.TryGetSavedIncomingDoor(
                    currentSave,
                    roomName,
                    out var incomingDoor)
                && incomingDoor.RoomType == RoomType.CycleEndRoom)
            {
                return RoomType.CycleEndRoom;
            }

            return roomType;
        }

        public void ExitWithPlayer()
        {
            OnExitRoomWithCore?.Invoke(Player.Instance.Core);
        }

        public void ExitRoom()
        {
            OnExitRoom?.Invoke();
        }

        /// <summary>回池当前房间并发出离开房间事件。</summary>
        public void DespawnCurrentRoom()
        {
            HitboxUpdater.ClearAllPendingHits();
            if (currentRoom)
            {
                ReturnCurrentRoomSpawnedAssets();
                AssetsManager.ReturnObjectToPool(currentRoom.gameObject);
                currentRoom = null;
            }
            OnExitRoom?.Invoke();
        }

        /// <summary>
        /// Includes inactive spawners, so objects spawned by disabled parts of the room are
        /// returned too.
        /// </summary>
        private static void ReturnCurrentRoomSpawnedAssets()
        {
            if (!currentRoom)
                return;

            foreach (var spawner in currentRoom.GetComponentsInChildren<PooledAssetSpawner>(true))
            {
                if (spawner)
                    spawner.ReturnAllSpawned();
            }
        }

        public void SetRoomType(RoomType type)
        {
            CurrentRoomType = type;
        }

        /// <summary>
        /// The wave number becomes totalRoomCount, so blueprint step lookups and saves use it. The
        /// scoped RNG is reseeded after the events for that wave.
        /// </summary>
        public void EndlessWaveEnd(int wave, RoomType roomType, bool saveProgress = true, bool fireEvents = true,
            bool fireAfter = true)
        {
            totalRoomCount = wave;
            CurrentRoomType = roomType;
            if (fireEvents)
                EnterRoomEvents(saveProgress, fireAfter);
            else if (saveProgress)
                SaveUtilities.SaveGameAndFlush(true);
            InitCurrentBlueprintScopedRng(totalRoomCount, currentRoomName);
        }

        private void InitCurrentBlueprintScopedRng(int roomCount, string roomName)
        {
            if (currentBlueprint != null)
                RngUtility.InitScopedRng(currentBlueprint.RawSeed, roomCount, roomName);
            else
                RngUtility.InitScopedRng((string)null, roomCount, roomName);
        }
        
        /// <summary>
        /// 进场前检测旧无尽存档槽位；未开启新无尽系统时直接放行。
        /// 返回 false 时不继续加载。
        /// </summary>
        private async UniTask<bool> HandleLegacyEndlessSlotsBeforeLoadAsync()
        {
            if (!EndlessSystemSwitch.UseNewSystem)
                return true;

            EndlessLegacySaveDetector.PurgeExpiredBackups();

            var legacySlotIndexes = EndlessLegacySaveDetector.Detect();
            if (legacySlotIndexes.Count == 0)
                return true;

            var blocked = await EndlessLegacySaveHandler.HandleDetectedLegacySlotsAsync(legacySlotIndexes);
            if (!blocked)
            {
                HideRunStartLoadingFeedback();
                Player.Instance?.ParkForMenuRuntime();
            }
            return blocked;
        }

        /// <summary>EndlessConfig 校验失败时结束当前局并回基地。</summary>
        private UniTask HandleInvalidEndlessConfigFallbackAsync(
            IReadOnlyList<string> healthReasons)
        {
            Debug.LogError($"[Endless][HealthCheck] EndlessConfig 校验失败，回基地:\n"
                + EndlessConfigHealthCheck.FormatReasons(healthReasons));

            POBRunAnalyticsTracker.EndPersistedRunBeforeClear(
                POBRunTerminationFact.Abandon("abandon_to_base"));
            SaveUtilities.ClearSessionKeysAndFlush();
            CurrentRunMode = GameRunMode.None;
            currentRoomIsEndlessCycleBoundary = false;
            currentRoomName = baseRoom;
            currentLevel = LevelType.BaseShip;
            return UniTask.CompletedTask;
        }

        /// <summary>
        /// Sets every TimeDomain's speed modifier to 0, keyed by this instance, and clears those
        /// modifiers on the first Dispose only. The constructor throws when no time system exists.
        /// </summary>
        internal sealed class RaidEntryGameplayPause : IDisposable
        {
            private static readonly TimeDomain[] Domains =
                (TimeDomain[])Enum.GetValues(typeof(TimeDomain));

            private readonly POBTimeSystem system;
            private bool disposed;

            public RaidEntryGameplayPause(POBTimeSystem system)
            {
                this.system = system;
                if (!system)
                    throw new InvalidOperationException("Raid entry requires the gameplay time system.");
                foreach (var domain in Domains)
                    system.SetDomainSpeedModifier(this, domain, 0f, 0f);
            }

            public void Dispose()
            {
                if (disposed)
                    return;
                disposed = true;
                if (system)
                    foreach (var domain in Domains)
                        system.ClearDomainSpeedModifier(this, domain, 0f);
            }
        }
    }
}
