/*
 * Drives the extraction base screen. It reads current state from an ExtractionRuntimeService found
 * through ExtractionRuntimeContext, then draws a pooled list of map rows, the last raid report and
 * three difficulty controls. It also turns the start button into either a new raid for the
 * selected map or a resume of an active raid. Refresh is the central step: OnEnter, map selection
 * and map unlock all call it, and it sets continueActiveRaidMode, which HandleStartRaid later
 * reads to choose its path. Difficulty changes flow back to the service through slider and toggle
 * handlers, which ignore changes while suppressDifficultyCallbacks is set as the panel writes
 * values into those controls.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Cysharp.Threading.Tasks;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Sealed panel that overrides the base class hooks OnInitAsync, OnEnter and OnDestroy to wire,
    /// redraw and unwire itself.
    /// </summary>
    public sealed class ExtractionBasePanel : BasePanel
    {
        /// <summary>
        /// Panel key built by casting an integer into POBPanelKey; changing the number gives this
        /// panel a different key.
        /// </summary>
        public const POBPanelKey RegisteredPanelKey = (POBPanelKey)40;

        /// <summary>
        /// Map id used as the default selection and routed to the dedicated starter launch path; it
        /// must equal the MapId the service reports for that map, or no default selection is made.
        /// </summary>
        private const string StarterMapId = "starter-map";
        /// <summary>
        /// The constants from here down are localization keys, not display text; they pass through
        /// T or LocalizeOrFallback before being shown, and SetStatus localizes its argument itself.
        /// </summary>
        private const string DisabledText = "Extraction_Disabled";
        private const string RuntimeMissingText = "Extraction_RuntimeMissing";
        private const string NoMapText = "Extraction_NoUnlockedMap";
        private const string LaunchFailedText = "Extraction_LaunchFailed";
        private const string RaidMapUnavailableText = "Extraction_RaidMapUnavailable";
        private const string RaidRouteUnavailableText = "Extraction_RaidRouteUnavailable";
        private const string RaidInventoryUnavailableText = "Extraction_RaidInventoryUnavailable";
        private const string ActiveRaidText = "Extraction_ActiveRaid";
        private const string BaseTitleText = "Extraction_BaseTitle";
        private const string StartRaidText = "Extraction_StartRaid";
        private const string ContinueRaidText = "Extraction_ContinueRaid";
        private const string BackText = "Extraction_Back";
        private const string CorpseLossTitleText = "Extraction_DeathLossTitle";
        private const string CorpseLossDefaultText = "Extraction_DeathLossDefault";
        private const string CorpseLossLenientText = "Extraction_DeathLossLenient";
        private const string CorpseLossHardcoreText = "Extraction_DeathLossHardcore";
        private const string EnemyStrengthTitleText = "Extraction_EnemyStrengthTitle";
        private const string EnemyStrengthEasyText = "Extraction_EnemyStrengthEasy";
        private const string EnemyStrengthNormalText = "Extraction_EnemyStrengthNormal";
        private const string EnemyStrengthHardText = "Extraction_EnemyStrengthHard";
        private const string RareLootToggleText = "Extraction_RareLootToggle";
        private const string MapUnlockActionText = "Extraction_MapUnlockAction";
        private const string MapLockedActionText = "Extraction_MapLockedAction";
        private const string MapSelectActionText = "Extraction_MapSelectAction";
        private const string MapCurrentSelectionActionText = "Extraction_MapCurrentSelectionAction";

        /// <summary>
        /// Optional scene references: nearly every direct use is guarded by a null check, and the
        /// slider and toggle handlers are only attached when their control exists, so a missing
        /// reference switches off that part of the panel.
        /// </summary>
        [SerializeField] private TMP_Text summaryText;
        [SerializeField] private TMP_Text mapText;
        [SerializeField] private TMP_Text recoveryText;
        [SerializeField] private TMP_Text statusText;
        [SerializeField] private TMP_Text lastRaidReportText;
        [SerializeField] private Button startRaidButton;
        [SerializeField] private Button backButton;
        [SerializeField] private Transform mapContainer;
        [SerializeField] private ExtractionMapRowInfo mapRowPrefab;
        [SerializeField] private POBSlider corpseLossSlider;
        [SerializeField] private POBSlider enemyDamageSlider;
        [SerializeField] private Toggle rareLootToggle;
        [SerializeField] private TMP_Text rareLootToggleLabel;

        /// <summary>
        /// Filled by the service on each Refresh; only FindStarterMap reads it, to decide the
        /// default selection.
        /// </summary>
        private readonly List<ExtractionBaseMapView> mapViews = new List<ExtractionBaseMapView>();
        /// <summary>
        /// Rebuilt on every RefreshMapRows; its order decides which pooled row shows which map, and
        /// selection lookups search it by MapId.
        /// </summary>
        private readonly List<ExtractionMapSelectionView> mapSelectionViews = new List<ExtractionMapSelectionView>();
        /// <summary>
        /// Row instances only grow; rows beyond the current map count are hidden rather than
        /// destroyed, so later refreshes reuse them.
        /// </summary>
        private readonly List<ExtractionMapRowInfo> mapRowPool = new List<ExtractionMapRowInfo>();
        /// <summary>
        /// True only while RefreshDifficultyControls writes service values into the controls, so
        /// the change handlers ignore those writes.
        /// </summary>
        private bool suppressDifficultyCallbacks;
        /// <summary>
        /// Set by Refresh and read by HandleStartRaid; cleared at the start of every Refresh so a
        /// resume state cannot outlive a path that returns early.
        /// </summary>
        private bool continueActiveRaidMode;
        /// <summary>
        /// Chosen map id; empty until EnsureDefaultSelectedMap or a row click sets it, and never
        /// cleared by Refresh, so a choice persists across redraws.
        /// </summary>
        private string selectedMapId;
        public override bool CanRegisterPanel => true;

        /// <summary>
        /// Wires the two buttons and the difficulty controls once, then sets static labels; it does
        /// no asynchronous work, so it returns an already completed task. OnDestroy removes each
        /// listener added here.
        /// </summary>
        protected override UniTask OnInitAsync()
        {
            if (startRaidButton != null)
            {
                startRaidButton.onClick.AddListener(HandleStartRaid);
            }

            if (backButton != null)
            {
                backButton.onClick.AddListener(CloseCurrentPanel);
            }

            InitDifficultyControls();
            ApplyStaticLocalizedText();
            return UniTask.CompletedTask;
        }

        /// <summary>
        /// Detaches every listener added during init, using the same null checks, before the base
        /// class cleanup runs.
        /// </summary>
        protected override void OnDestroy()
        {
            if (startRaidButton != null)
            {
                startRaidButton.onClick.RemoveListener(HandleStartRaid);
            }

            if (backButton != null)
            {
                backButton.onClick.RemoveListener(CloseCurrentPanel);
            }

            if (corpseLossSlider != null)
            {
                corpseLossSlider.Slider.onValueChanged.RemoveListener(HandleCorpseLossSliderChanged);
            }

            if (enemyDamageSlider != null)
            {
                enemyDamageSlider.Slider.onValueChanged.RemoveListener(HandleEnemyDamageSliderChanged);
            }

            if (rareLootToggle != null)
            {
                rareLootToggle.onValueChanged.RemoveListener(HandleRareLootToggleChanged);
            }

            base.OnDestroy();
        }

        /// <summary>
        /// The formatters round the slider value and cast it to the tier enum, so any value that
        /// rounds to an unnamed tier shows the default or normal label. Listeners are added after
        /// Init, so value changes raised inside Init cannot reach them.
        /// </summary>
        private void InitDifficultyControls()
        {
            if (corpseLossSlider != null)
            {
                corpseLossSlider.ValueFormatter = value => T(ResolveCorpseLossTierKey((ExtractionCorpseLossTier)Mathf.RoundToInt(value)));
                corpseLossSlider.Init(0f, 2f, 1f);
                corpseLossSlider.Slider.onValueChanged.AddListener(HandleCorpseLossSliderChanged);
            }

            if (enemyDamageSlider != null)
            {
                enemyDamageSlider.ValueFormatter = value => T(ResolveEnemyDamageTierKey((ExtractionEnemyDamageTier)Mathf.RoundToInt(value)));
                enemyDamageSlider.Init(0f, 2f, 1f);
                enemyDamageSlider.Slider.onValueChanged.AddListener(HandleEnemyDamageSliderChanged);
            }

            if (rareLootToggle != null)
            {
                rareLootToggle.onValueChanged.AddListener(HandleRareLootToggleChanged);
            }
        }

        /// <summary>
        /// Redraws the whole panel each time it is shown, after the base class entry work.
        /// </summary>
        public override void OnEnter()
        {
            base.OnEnter();
            Refresh();
        }

        /// <summary>
        /// Returns false when the feature is off or no service exists, and both cases also disable
        /// the button and the difficulty controls. With an active raid it returns the resume
        /// permission. Otherwise it returns whether map views were obtained and the selected map is
        /// unlocked. The start-button text is reset by ApplyStaticLocalizedText and replaced only
        /// in the active-raid branch.
        /// </summary>
        public bool Refresh()
        {
            ApplyStaticLocalizedText();
            continueActiveRaidMode = false;
            if (!ExtractionFeatureSwitch.Enabled)
            {
                SetStatus(DisabledText);
                SetStartEnabled(false);
                SetDifficultyControlsEnabled(false);
                return false;
            }

            if (!ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService service))
            {
                SetStatus(RuntimeMissingText);
                SetStartEnabled(false);
                SetDifficultyControlsEnabled(false);
                return false;
            }

            // Map rows, the report and the difficulty controls are refreshed before the branch, so
            // they stay current even when an active raid takes over the button.
            bool hasStatus = service.TryGetBaseStatus(out ExtractionBaseStatusView status);
            bool hasMap = service.TryGetBaseMapViews(mapViews);
            RefreshMapRows(service);
            UpdateLastRaidReportDisplay(service);
            // Difficulty can be changed only when no raid is active; if the status could not be
            // read, the controls stay enabled.
            RefreshDifficultyControls(service, !hasStatus || !status.HasActiveRaid);
            if (hasStatus && status.HasActiveRaid)
            {
                bool hasResumeDecision = service.TryGetResumeDecision(out ExtractionResumeDecision resumeDecision);
                // A missing decision counts as not continuable, so the button is disabled and the
                // status explains why.
                continueActiveRaidMode = hasResumeDecision && resumeDecision.CanContinueActiveRaid;
                SetButtonText(startRaidButton, T(ContinueRaidText));
                // With no decision the key falls back to LaunchFailedText; when resume is allowed,
                // the text is the localized active-raid label followed by a space and the raid's
                // map id.
                string statusKey = ResolveResumeStatusKey(hasResumeDecision ? resumeDecision : null);
                SetStatus(continueActiveRaidMode ? $"{T(statusKey)} {status.ActiveRaidMapId}" : statusKey);
                SetStartEnabled(continueActiveRaidMode);
                return continueActiveRaidMode;
            }

            // Despite its name, this holds the unlock state of whichever map is selected. The
            // button follows it alone, while the return value also needs hasMap.
            bool starterUnlocked = IsSelectedMapUnlocked();
            bool canStart = hasMap && starterUnlocked;
            if (canStart)
            {
                HideStatus();
            }
            else
            {
                SetStatus(NoMapText);
            }

            SetButtonText(startRaidButton, T(StartRaidText));
            SetStartEnabled(starterUnlocked);
            return canStart;
        }

        /// <summary>
        /// A null decision gives LaunchFailedText and a continuable one gives ActiveRaidText. Three
        /// fallback reasons get their own keys, and any other reason maps to LaunchFailedText.
        /// </summary>
        internal static string ResolveResumeStatusKey(ExtractionResumeDecision decision)
        {
            if (decision == null)
            {
                return LaunchFailedText;
            }

            if (decision.CanContinueActiveRaid)
            {
                return ActiveRaidText;
            }

            return decision.FallbackReason switch
            {
                ExtractionResumeFallbackReason.ActiveRaidMapUnavailable => RaidMapUnavailableText,
                ExtractionResumeFallbackReason.RaidRouteUnavailable => RaidRouteUnavailableText,
                ExtractionResumeFallbackReason.ActiveRaidInventoryUnavailable => RaidInventoryUnavailableText,
                _ => LaunchFailedText
            };
        }

        /// <summary>
        /// Launches the starter raid through the service with a new room gateway. A failed launch
        /// shows the launch-failed status, but the feature-off and missing-service cases return
        /// false without touching the status.
        /// </summary>
        public bool TryStartStarterRaid()
        {
            if (!ExtractionFeatureSwitch.Enabled) return false;
            if (!ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService service)) return false;

            // Despite the name, this is Unix time in whole seconds, not DateTime ticks;
            // TryStartRaidForSelectedMap uses the same unit.
            long nowTicks = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            bool started = service.TryStartStarterRaidAndEnter(new DALROVOExtractionRoomGateway(), nowTicks, out ExtractionRaidSession session);
            if (!started)
            {
                SetStatus(LaunchFailedText);
            }

            return started;
        }

        /// <summary>
        /// Resumes the active raid; when that fails, the decision returned by the service picks the
        /// status message, and a null decision shows launch failed.
        /// </summary>
        public bool TryContinueActiveRaid()
        {
            if (!ExtractionFeatureSwitch.Enabled) return false;
            if (!ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService service)) return false;

            bool continued = service.TryContinueActiveRaidAndEnter(new DALROVOExtractionRoomGateway(), out ExtractionResumeDecision decision);
            if (!continued)
            {
                SetStatus(ResolveResumeStatusKey(decision));
            }

            return continued;
        }

        /// <summary>
        /// An empty selection and the starter id both take the starter path, so a raid can be
        /// requested before any selection exists; every other id goes through the map-specific
        /// service call.
        /// </summary>
        public bool TryStartRaidForSelectedMap()
        {
            if (string.IsNullOrEmpty(selectedMapId) || selectedMapId == StarterMapId)
            {
                return TryStartStarterRaid();
            }

            if (!ExtractionFeatureSwitch.Enabled) return false;
            if (!ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService service)) return false;

            long nowTicks = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
            bool started = service.TryStartRaidForMapAndEnter(selectedMapId, new DALROVOExtractionRoomGateway(), nowTicks, out ExtractionRaidSession session);
            if (!started)
            {
                SetStatus(LaunchFailedText);
            }

            return started;
        }

        /// <summary>
        /// Start-button click handler; the mode chosen by the last Refresh decides between resuming
        /// and starting a new raid.
        /// </summary>
        private void HandleStartRaid()
        {
            if (continueActiveRaidMode)
            {
                TryContinueActiveRaid();
                return;
            }

            TryStartRaidForSelectedMap();
        }

        /// <summary>
        /// Linear search of mapViews; returns null when the starter map is absent.
        /// </summary>
        private ExtractionBaseMapView FindStarterMap()
        {
            foreach (ExtractionBaseMapView map in mapViews)
            {
                if (map.MapId == StarterMapId)
                {
                    return map;
                }
            }

            return null;
        }

        /// <summary>
        /// Fills mapSelectionViews, makes sure a default selection exists, grows the pool, then
        /// binds each visible row to one map in list order. A row is in one of three states: locked
        /// (unlock action with a cost line, clickable only when the costs are affordable),
        /// currently selected (disabled), or unlocked and selectable.
        /// </summary>
        private void RefreshMapRows(ExtractionRuntimeService service)
        {
            mapSelectionViews.Clear();
            // The return value is ignored; if the call leaves the list empty, every row is hidden.
            service.TryGetAllMapSelectionViews(mapSelectionViews);
            EnsureDefaultSelectedMap();
            // Without a prefab or container the pool cannot grow, and the loop below covers only
            // existing rows, so extra maps get no row.
            EnsureMapRowCapacity(mapSelectionViews.Count);

            for (int i = 0; i < mapRowPool.Count; i++)
            {
                bool active = i < mapSelectionViews.Count;
                mapRowPool[i].gameObject.SetActive(active);
                if (!active)
                {
                    continue;
                }

                ExtractionMapSelectionView map = mapSelectionViews[i];
                bool shouldUnlock = !map.IsUnlocked;
                // A locked map never counts as selected, even when selectedMapId names it.
                bool selected = !shouldUnlock && map.MapId == selectedMapId;
                bool interactable;
                string actionText;
                if (shouldUnlock)
                {
                    interactable = map.CanAffordUnlockCosts;
                    // The literal strings are shown only when the localization key resolves to
                    // blank text or to the key itself, as decided by LocalizeOrFallback.
                    actionText = interactable
                        ? LocalizeOrFallback(MapUnlockActionText, "解锁")
                        : LocalizeOrFallback(MapLockedActionText, "未解锁");
                }
                else if (selected)
                {
                    interactable = false;
                    actionText = LocalizeOrFallback(MapCurrentSelectionActionText, "已选择");
                }
                else
                {
                    interactable = true;
                    actionText = LocalizeOrFallback(MapSelectActionText, "选择");
                }

                // Clicking a locked row unlocks it and clicking an unlocked row selects it; both
                // handlers end with Refresh, which rebinds every row.
                Action<string> action = shouldUnlock ? HandleUnlockMapClicked : HandleSelectMapClicked;
                mapRowPool[i].Bind(
                    map.MapId,
                    BuildMapRowSummaryText(map),
                    shouldUnlock ? BuildUnlockCostText(service, map.UnlockCosts) : string.Empty,
                    actionText,
                    shouldUnlock,
                    interactable,
                    action);
            }
        }

        /// <summary>
        /// Only fills an empty selection, and only with the starter id when FindStarterMap finds it
        /// in mapViews. Otherwise the selection stays empty and Refresh shows the no-map status.
        /// </summary>
        private void EnsureDefaultSelectedMap()
        {
            if (!string.IsNullOrEmpty(selectedMapId))
            {
                return;
            }

            if (FindStarterMap() != null)
            {
                selectedMapId = StarterMapId;
            }
        }

        /// <summary>
        /// False when nothing is selected or when the selected id is not in the latest selection
        /// list.
        /// </summary>
        private bool IsSelectedMapUnlocked()
        {
            ExtractionMapSelectionView selectedMap = FindMapSelectionView(selectedMapId);
            return selectedMap != null && selectedMap.IsUnlocked;
        }

        /// <summary>
        /// Returns the first entry with a matching MapId, or null for an empty id or no match.
        /// </summary>
        private ExtractionMapSelectionView FindMapSelectionView(string mapId)
        {
            if (string.IsNullOrEmpty(mapId))
            {
                return null;
            }

            foreach (ExtractionMapSelectionView map in mapSelectionViews)
            {
                if (map.MapId == mapId)
                {
                    return map;
                }
            }

            return null;
        }

        /// <summary>
        /// One line of text: display name, the localized threat label with its level, and the
        /// duration as minutes:seconds, separated by middle dots.
        /// </summary>
        private static string BuildMapRowSummaryText(ExtractionMapSelectionView map)
        {
            return $"{map.DisplayName}  ·  {T("Extraction_Threat")} {map.ThreatLevel}  ·  {FormatDuration(map.DurationSeconds)}";
        }

        /// <summary>
        /// Negative input is clamped to zero and minutes are never wrapped into hours. For example,
        /// 125 gives 2:05, 3725 gives 62:05 and -3 gives 0:00.
        /// </summary>
        internal static string FormatDuration(int durationSeconds)
        {
            int safeSeconds = Mathf.Max(0, durationSeconds);
            return $"{safeSeconds / 60}:{safeSeconds % 60:00}";
        }

        /// <summary>
        /// Builds "name owned/required" entries joined by a comma and space. For example, costs of
        /// 3 of 5 and 0 of 1 become "A 3/5, B 0/1" with resolved item names; an empty list yields
        /// an empty string.
        /// </summary>
        private static string BuildUnlockCostText(ExtractionRuntimeService service, IReadOnlyList<ExtractionMapUnlockCostView> costs)
        {
            StringBuilder builder = new StringBuilder();
            for (int i = 0; i < costs.Count; i++)
            {
                ExtractionMapUnlockCostView cost = costs[i];
                if (i > 0)
                {
                    builder.Append(", ");
                }

                builder.Append(ExtractionItemNameResolver.Resolve(service, cost.ItemDefinitionId))
                    .Append(' ')
                    .Append(cost.OwnedQuantity)
                    .Append('/')
                    .Append(cost.RequiredQuantity);
            }

            return builder.ToString();
        }

        /// <summary>
        /// Pays the unlock from the Stash container only. The result is ignored and Refresh redraws
        /// either way, so a failed unlock just leaves the row locked.
        /// </summary>
        private void HandleUnlockMapClicked(string mapId)
        {
            if (!ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService service))
            {
                return;
            }

            service.TryUnlockMapWithCost(mapId, new List<ExtractionInventoryContainerType>
            {
                ExtractionInventoryContainerType.Stash
            });
            Refresh();
        }

        /// <summary>
        /// The id sent by the row becomes the selection; the following Refresh disables that row
        /// and rechecks whether a start is possible.
        /// </summary>
        private void HandleSelectMapClicked(string mapId)
        {
            selectedMapId = mapId;
            Refresh();
        }

        /// <summary>
        /// Instantiates prefab copies under mapContainer until the pool holds count rows; does
        /// nothing when the prefab or the container is missing.
        /// </summary>
        private void EnsureMapRowCapacity(int count)
        {
            if (mapRowPrefab == null || mapContainer == null)
            {
                return;
            }

            while (mapRowPool.Count < count)
            {
                mapRowPool.Add(UnityEngine.Object.Instantiate(mapRowPrefab, mapContainer));
            }
        }

        /// <summary>
        /// Treats its argument as a localization key and makes the status object visible.
        /// </summary>
        private void SetStatus(string text)
        {
            if (statusText == null)
            {
                return;
            }

            statusText.gameObject.SetActive(true);
            statusText.text = T(text);
        }

        /// <summary>
        /// Clears the text before hiding it, so an old message cannot reappear when the status is
        /// shown again.
        /// </summary>
        private void HideStatus()
        {
            if (statusText == null)
            {
                return;
            }

            statusText.text = string.Empty;
            statusText.gameObject.SetActive(false);
        }

        /// <summary>
        /// Hidden when there is no settlement report or the report lists no items; otherwise the
        /// resolved names are joined with commas and coloured by the report's success flag.
        /// </summary>
        private void UpdateLastRaidReportDisplay(ExtractionRuntimeService service)
        {
            if (lastRaidReportText == null)
            {
                return;
            }

            if (!service.TryGetLastRaidSettlementReport(out ExtractionRaidSettlementReport report) || report.ItemInstanceIds.Count == 0)
            {
                lastRaidReportText.text = string.Empty;
                lastRaidReportText.gameObject.SetActive(false);
                return;
            }

            List<string> displayNames = new List<string>();
            // The resolve result is ignored; whatever names were added are shown, which may be
            // none.
            service.TryResolveItemDefinitionIds(report.ItemInstanceIds, displayNames);
            lastRaidReportText.color = report.Success ? SuccessReportColor : FailureReportColor;
            lastRaidReportText.text = string.Join(", ", displayNames);
            lastRaidReportText.gameObject.SetActive(true);
        }

        private void SetStartEnabled(bool value)
        {
            if (startRaidButton != null)
            {
                startRaidButton.interactable = value;
            }
        }

        private void SetDifficultyControlsEnabled(bool value)
        {
            if (corpseLossSlider != null)
            {
                corpseLossSlider.Slider.interactable = value;
            }

            if (enemyDamageSlider != null)
            {
                enemyDamageSlider.Slider.interactable = value;
            }

            if (rareLootToggle != null)
            {
                rareLootToggle.interactable = value;
            }
        }

        /// <summary>
        /// Enabling happens first, even when the settings cannot be read; in that case the controls
        /// keep the values they last had.
        /// </summary>
        private void RefreshDifficultyControls(ExtractionRuntimeService service, bool enabled)
        {
            SetDifficultyControlsEnabled(enabled);
            if (!service.TryGetDifficultySettings(out ExtractionDifficultySettings settings))
            {
                return;
            }

            // The flag stops the slider handlers from writing these values straight back to the
            // service; try/finally clears it even if an update throws.
            suppressDifficultyCallbacks = true;
            try
            {
                if (corpseLossSlider != null)
                {
                    corpseLossSlider.UpdateValue(NormalizeTierOrdinal((int)settings.CorpseLossTier));
                }

                if (enemyDamageSlider != null)
                {
                    enemyDamageSlider.UpdateValue(NormalizeTierOrdinal((int)settings.EnemyDamageTier));
                }

                if (rareLootToggle != null)
                {
                    // The toggle represents rare loot being on, so it shows the inverse of
                    // RareLootDisabled.
                    rareLootToggle.SetIsOnWithoutNotify(!settings.RareLootDisabled);
                }
            }
            finally
            {
                suppressDifficultyCallbacks = false;
            }
        }

        /// <summary>
        /// Divides a tier ordinal by two, so ordinals 0, 1 and 2 become 0, 0.5 and 1.
        /// </summary>
        private static float NormalizeTierOrdinal(int tierOrdinal)
        {
            return tierOrdinal / 2f;
        }

        /// <summary>
        /// Reads the slider's current value instead of the argument, rounds it to an integer and
        /// casts it to the tier enum; for example, 1.4 becomes tier ordinal 1.
        /// </summary>
        private void HandleCorpseLossSliderChanged(float value)
        {
            if (suppressDifficultyCallbacks)
            {
                return;
            }

            if (!ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService service))
            {
                return;
            }

            ExtractionCorpseLossTier tier = (ExtractionCorpseLossTier)Mathf.RoundToInt(corpseLossSlider.Slider.value);
            service.TrySetCorpseLossTier(tier);
        }

        /// <summary>
        /// Same path as the corpse-loss handler, for the enemy damage tier.
        /// </summary>
        private void HandleEnemyDamageSliderChanged(float value)
        {
            if (suppressDifficultyCallbacks)
            {
                return;
            }

            if (!ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService service))
            {
                return;
            }

            ExtractionEnemyDamageTier tier = (ExtractionEnemyDamageTier)Mathf.RoundToInt(enemyDamageSlider.Slider.value);
            service.TrySetEnemyDamageTier(tier);
        }

        /// <summary>
        /// Toggle on means rare loot is enabled, so the service receives the negation.
        /// </summary>
        private void HandleRareLootToggleChanged(bool isOn)
        {
            if (suppressDifficultyCallbacks)
            {
                return;
            }

            if (!ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService service))
            {
                return;
            }

            service.TrySetRareLootDisabled(!isOn);
        }

        /// <summary>
        /// Lenient and Hardcore get their own labels; any other value, including an unnamed ordinal
        /// produced by rounding, shows the default label.
        /// </summary>
        private static string ResolveCorpseLossTierKey(ExtractionCorpseLossTier tier)
        {
            return tier switch
            {
                ExtractionCorpseLossTier.Lenient => CorpseLossLenientText,
                ExtractionCorpseLossTier.Hardcore => CorpseLossHardcoreText,
                _ => CorpseLossDefaultText
            };
        }

        /// <summary>
        /// Easy and Hard get their own labels; every other value shows Normal.
        /// </summary>
        private static string ResolveEnemyDamageTierKey(ExtractionEnemyDamageTier tier)
        {
            return tier switch
            {
                ExtractionEnemyDamageTier.Easy => EnemyStrengthEasyText,
                ExtractionEnemyDamageTier.Hard => EnemyStrengthHardText,
                _ => EnemyStrengthNormalText
            };
        }

        /// <summary>
        /// Sets the labels that do not depend on service state. It runs at init and on every
        /// Refresh, which is why the start-button text is reset here and later replaced in the
        /// active-raid branch.
        /// </summary>
        private void ApplyStaticLocalizedText()
        {
            HideAuxiliarySummaryText();
            SetChildText("Title", T(BaseTitleText));
            SetButtonText(startRaidButton, T(StartRaidText));
            SetButtonText(backButton, T(BackText));
            if (corpseLossSlider != null)
            {
                corpseLossSlider.UpdateTitle(T(CorpseLossTitleText));
            }

            if (enemyDamageSlider != null)
            {
                enemyDamageSlider.UpdateTitle(T(EnemyStrengthTitleText));
            }

            if (rareLootToggleLabel != null)
            {
                rareLootToggleLabel.text = T(RareLootToggleText);
            }
        }

        /// <summary>
        /// This panel always hides these three texts.
        /// </summary>
        private void HideAuxiliarySummaryText()
        {
            if (summaryText != null)
            {
                summaryText.gameObject.SetActive(false);
            }

            if (mapText != null)
            {
                mapText.gameObject.SetActive(false);
            }

            if (recoveryText != null)
            {
                recoveryText.gameObject.SetActive(false);
            }
        }

        private void SetChildText(string childName, string text)
        {
            ExtractionPanelTextUtility.SetChildText(transform, childName, text);
        }

        private static void SetButtonText(Button button, string text)
        {
            ExtractionPanelTextUtility.SetButtonText(button, text);
        }

        /// <summary>
        /// Looks up a localization key through the shared panel text utility.
        /// </summary>
        private static string T(string key)
        {
            return ExtractionPanelTextUtility.Localize(key);
        }

        /// <summary>
        /// A result that is blank or equal to the key itself counts as untranslated, and the given
        /// fallback is returned instead.
        /// </summary>
        internal static string LocalizeOrFallback(string key, string fallback)
        {
            string text = T(key);
            return !string.IsNullOrWhiteSpace(text) && text != key
                ? text
                : fallback;
        }

        /// <summary>
        /// Report colours: green for a successful raid, red for a failed one.
        /// </summary>
        private static readonly Color SuccessReportColor = new Color(0.35f, 0.85f, 0.35f);
        private static readonly Color FailureReportColor = new Color(0.9f, 0.35f, 0.3f);
    }
}
