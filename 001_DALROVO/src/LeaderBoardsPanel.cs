/*
 * Drives a leaderboard screen: mode buttons on the left choose a board category, and season,
 * difficulty, tower-level or cycle buttons on the right narrow it. The panel then shows up to 1000
 * ranked entries and the player's own line. OnEnter picks the starting mode from the pending
 * navigation statics, then the remembered mode, then the current game state. SwitchMode rebuilds
 * the filter buttons and hands a filter key to SwitchFilter, which calls LoadLeaderboard. Each
 * load bumps a generation counter that platform callbacks and a timeout coroutine check, so stale
 * results are dropped. Weekly modes also redraw their countdown title from Update.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using DALROVO.Managers;
using DALROVO.POBUtilities;

namespace DALROVO
{
    /// <summary>
    /// The panel keeps one selected value per axis: _currentMode, _currentFilterKey,
    /// _selectedSeason and _selectedWeeklyTowerCycle. Each axis has a dictionary from value to
    /// button, and a selection indicator is moved onto the matching button.
    /// </summary>
    public class LeaderBoardsPanel : BasePanel
    {
        /// <summary>
        /// The mode template is cloned once for each entry of ModeOrder into modeButtonContainer
        /// and then hidden. modeSelectionIndicator is moved onto the button of the active mode.
        /// </summary>
        [Header("左侧 - 模式按钮")]
        [SerializeField] private GameObject modeButtonTemplate;  // POBButton 模板
        [SerializeField] private Transform modeButtonContainer;  // POBMixedCollection
        [SerializeField] private Transform modeSelectionIndicator; // POBMixedCollection > SelectionIndicator

        /// <summary>
        /// SwitchFilterContainer shows or hides these four roots per mode. Buttons go into the
        /// root's ScrollRect content when there is one. In WeeklyTower the season root holds cycle
        /// buttons and the tower root holds the ten level buttons.
        /// </summary>
        [Header("右侧 - 筛选区")]
        [SerializeField] private GameObject seasonFilterRoot;      // 赛季筛选区 > SelectionCollection > Seasons（ScrollRect）
        [SerializeField] private GameObject difficultyFilterRoot;  // 难度筛选区（ScrollRect）
        [SerializeField] private GameObject towerFilterRoot;       // 三境筛选区（ScrollRect）
        [SerializeField] private GameObject weeklyFilterRoot;      // 周每日赛筛选区（ScrollRect）
        /// <summary>
        /// Every filter button is cloned from this template: seasons, difficulties, tower levels
        /// and weekly cycles. When it is null, no filter buttons are built at all. Unlike the mode
        /// template, it is never deactivated here.
        /// </summary>
        [SerializeField] private GameObject filterButtonTemplate;  // 备用筛选按钮模板
        /// <summary>
        /// filterSelectionIndicator follows the _filterButtons entry for _currentFilterKey.
        /// seasonSelectionIndicator follows the selected season, or the selected cycle in
        /// WeeklyTower. Before their buttons are destroyed, each is moved back under the panel and
        /// hidden.
        /// </summary>
        [SerializeField] private Transform filterSelectionIndicator; // SelectionCollection > SelectionIndicator
        [SerializeField] private Transform seasonSelectionIndicator; // SelectionCollection > SelectionIndicator (1)

        [Header("右侧 - 排行榜内容")]
        [SerializeField] private TextMeshProUGUI leaderboardTitle;  // 榜单标题（SteamText 的 LayoutElement 子节点）
        [SerializeField] private TextMeshProUGUI leaderboardInfo;   // 绑定到 LeaderBoards > Mask > leaderboardInfo
        [SerializeField] private TextMeshProUGUI userInfoText;      // 绑定到 LeaderBoards > SteamText > userInfoText

        // ==================== 静态状态 ====================
        /// <summary>
        /// 跨面板中转缓冲：其他面板
        /// 通过它传入"本次打开应预选的模式"，LeaderBoardsPanel.OnEnter 消费后自动清空。
        /// 值为 null 表示使用上次记住的模式（_lastMode）或从游戏状态推断。
        /// </summary>
        public static LeaderboardMode? PendingMode = null;

        /// <summary>
        /// A non-empty PendingFilterKey is applied through SwitchFilter after the mode is set, and
        /// the mode switch then skips its own load. PendingCycleStartUtc presets the WeeklyTower
        /// cycle. It survives only if a cycle button with exactly that start time is built;
        /// otherwise the manager's current cycle is used.
        /// </summary>
        public static string PendingFilterKey = null;
        public static DateTime? PendingCycleStartUtc = null;

        /// <summary>消费 PendingMode/PendingFilterKey，防止跨会话残留。</summary>
        public static void ClearPendingNavigation()
        {
            // OnEnter calls this right after reading all three values. A later open with nothing
            // pending therefore falls back to _lastMode or the game state instead of repeating an
            // old request.
            PendingMode = null;
            PendingFilterKey = null;
            PendingCycleStartUtc = null;
        }

        /// <summary>
        /// Each value maps to its button transform, which the selection indicator targets, and to
        /// its label. _modeButtons is filled once and kept across opens; the other three are
        /// emptied and refilled on every mode switch.
        /// </summary>
        private readonly Dictionary<LeaderboardMode, (Transform buttonTransform, TextMeshProUGUI label)> _modeButtons
            = new Dictionary<LeaderboardMode, (Transform, TextMeshProUGUI)>();
        private readonly Dictionary<string, (Transform buttonTransform, TextMeshProUGUI label)> _filterButtons
            = new Dictionary<string, (Transform, TextMeshProUGUI)>();
        /// <summary>
        /// Seasons are matched by reference equality here and in EnsureSelectedSeason. A
        /// SeasonConfig that is not one of the AllSeasons items finds no button.
        /// </summary>
        private readonly Dictionary<SeasonConfig, (Transform buttonTransform, TextMeshProUGUI label)> _seasonButtons
            = new Dictionary<SeasonConfig, (Transform, TextMeshProUGUI)>();
        /// <summary>
        /// The keys are exact cycle start times. BuildLeaderboardName returns an empty name for
        /// WeeklyTower unless _selectedWeeklyTowerCycle is one of these keys.
        /// </summary>
        private readonly Dictionary<DateTime, (Transform buttonTransform, TextMeshProUGUI label)> _weeklyTowerCycleButtons
            = new Dictionary<DateTime, (Transform, TextMeshProUGUI)>();
        /// <summary>
        /// Both fields are static, so they outlive a close and reopen and are shared by every
        /// instance. OnExit writes them. SwitchMode reads _lastFilterKey once and then sets it to
        /// null.
        /// </summary>
        private static LeaderboardMode? _lastMode = null;
        private static string _lastFilterKey = null;
        private LeaderboardMode _currentMode;
        private string _currentFilterKey;
        private SeasonConfig _selectedSeason;
        /// <summary>
        /// This is true when the selected season has number 0. BuildLeaderboardName then builds
        /// SpeedRun and Tower board names in the older format, without season data.
        /// </summary>
        private bool _isLegacyMode;
        private Coroutine _loadingCoroutine;
        private Coroutine _timeoutCoroutine;
        /// <summary>
        /// LoadLeaderboard and OnExit both increment this. The timeout coroutine and both platform
        /// callbacks capture the value at request time and give up if it has changed since.
        /// </summary>
        private int _loadGeneration;
        /// <summary>
        /// This guards against adding OnWeeklyChallengeReady to OnReady twice when both weekly
        /// builders run before the manager is ready.
        /// </summary>
        private bool _weeklyReadyRegistered;
        private DateTime _selectedWeeklyTowerCycle;
        /// <summary>
        /// RefreshWeeklyCountdown never computes a value below 0, so -1 forces its next call to
        /// redraw the title. SwitchMode and SelectWeeklyTowerCycle reset it to -1 for that reason.
        /// </summary>
        private int _lastCountdownSeconds = -1;
        private const float CountdownRefreshInterval = 1f;
        /// <summary>
        /// This counts down in unscaled time. It starts at 0, so the first Update in a weekly mode
        /// refreshes at once and later refreshes come about once a second.
        /// </summary>
        private float _countdownTimer;

        /// <summary>赛季/难度/三境/每日赛筛选区的 CanvasGroup 缓存，避免每次切模式都 GetComponent。</summary>
        private CanvasGroup _seasonFilterCG;
        private CanvasGroup _diffFilterCG;
        private CanvasGroup _towerFilterCG;
        private CanvasGroup _weeklyFilterCG;
        /// <summary>
        /// MaxLeaderboardEntries is the count requested from the platform. The timeout is measured
        /// in real time. Progressive fill pushes the text every 50 rows: 120 entries give updates
        /// after rows 50 and 100, then a final one with all 120.
        /// </summary>
        private const int MaxLeaderboardEntries = 1000;
        private const float LoadTimeoutSeconds = 10f;
        private const int ProgressiveBatchSize = 50;
        /// <summary>
        /// This height is forced on the LayoutElement of every cloned mode and filter button.
        /// </summary>
        private const float WrappedButtonPreferredHeight = 60f;

        /// <summary>
        /// This order fixes the sibling order of the mode buttons. Legacy is not listed, so it has
        /// no button and is reached only when OnEnter receives Legacy as its target.
        /// </summary>
        private static readonly LeaderboardMode[] ModeOrder =
        {
            LeaderboardMode.SpeedRun,
            LeaderboardMode.Endless,
            LeaderboardMode.Tower,
            LeaderboardMode.WeeklyChallenge,
            LeaderboardMode.WeeklyTower,
        };

        /// <summary>
        /// GetRankColor uses these colours for ranks 1, 2 and 3, and FormatEntry puts the crown
        /// before those three ranks only.
        /// </summary>
        private const string GoldColor = "#FFD700";
        private const string SilverColor = "#C0C0C0";
        private const string BronzeColor = "#CD7F32";
        private const string CrownSymbol = "★";

        // ==================== 生命周期 ====================
        public override void OnEnter()
        {
            base.OnEnter();
            // Each open starts from the current season and non-legacy names. The last chosen mode
            // is remembered, but the last chosen season is not.
            _isLegacyMode = false;
            _selectedSeason = SeasonManager.Instance?.CurrentSeason;

            // Mode buttons must exist before SwitchMode so it can move the mode indicator. The
            // CanvasGroups must be cached before SwitchFilterContainer so it can fade.
            BuildModeButtons();
            EnsureFilterCanvasGroups();

            // Priority runs first to last. For example, with nothing pending and _lastMode set to
            // SpeedRun the panel opens on SpeedRun. When both are null, the mode is inferred from
            // the game state.
            LeaderboardMode target = PendingMode
                                     ?? _lastMode
                                     ?? InferModeFromGameState();

            string targetFilter = PendingFilterKey;
            // The cycle is copied before ClearPendingNavigation wipes it, so
            // BuildWeeklyTowerFilters can keep it if a matching button exists.
            if (PendingCycleStartUtc.HasValue)
                _selectedWeeklyTowerCycle = PendingCycleStartUtc.Value;

            ClearPendingNavigation();  // 消费后清空，防止跨会话残留

            // 旧版模式：赛季0可在 SpeedRun/Endless/Tower 中切换
            if (target == LeaderboardMode.Legacy)
            {
                // Legacy opens as Endless without loading, which builds the season buttons.
                // SwitchToLegacy then selects the season numbered 0 and, through
                // SetSelectedSeason, triggers the single load.
                SwitchMode(LeaderboardMode.Endless, force: true, suppressLoad: true);
                SwitchToLegacy();
            }
            else
            {
                // When a filter is pending, the mode switch only sets up state. The SwitchFilter
                // call below issues the one and only request.
                SwitchMode(target, force: true, suppressLoad: !string.IsNullOrEmpty(targetFilter));
            }

            if (!string.IsNullOrEmpty(targetFilter))
                SwitchFilter(targetFilter);
        }

        public override void OnExit()
        {
            // Stopping all coroutines ends both the timeout and any progressive fill. The
            // generation bump below also makes platform callbacks that arrive after closing return
            // without touching the UI.
            StopAllCoroutines();
            if (_weeklyReadyRegistered)
            {
                WeeklyChallengeManager.Instance?.OnReady.RemoveListener(OnWeeklyChallengeReady);
                _weeklyReadyRegistered = false;
            }
            _loadingCoroutine = null;
            _timeoutCoroutine = null;
            _loadGeneration++;
            // The mode and filter are remembered for the next OnEnter. SwitchMode restores the
            // filter only if the same mode is chosen and that key still has a button.
            _lastMode = _currentMode;
            _lastFilterKey = _currentFilterKey;
            base.OnExit();
            // This runs after base.OnExit and stores the active mode's button GameObject in
            // lastSelected.
            if (_modeButtons.TryGetValue(_currentMode, out var modeEntry))
                lastSelected = modeEntry.buttonTransform.gameObject;
        }

        // ==================== 模式按钮 ====================
        private void BuildModeButtons()
        {
            // Buttons are built only on the first open. Later opens just refresh the label text,
            // for example after a language change.
            if (_modeButtons.Count > 0)
            {
                RefreshModeButtonLabels();
                return;
            }
            // With no template, no mode buttons exist. Mode switches still work, but the mode
            // indicator is never moved.
            if (modeButtonTemplate == null) return;

            foreach (var mode in ModeOrder)
            {
                // The click handler calls SwitchMode without force, so clicking the mode that is
                // already active does nothing.
                var (go, tmp) = CreateButtonFromTemplate(modeButtonTemplate, modeButtonContainer, WrappedButtonPreferredHeight);
                _modeButtons[mode] = (go.transform, tmp);

                var capturedMode = mode;
                var btn = go.GetComponent<Button>();
                if (btn != null)
                    btn.onClick.AddListener(() => SwitchMode(capturedMode));
            }

            // The template is hidden after cloning so only the clones show. Each clone is
            // activated inside CreateButtonFromTemplate.
            modeButtonTemplate.SetActive(false);

            RefreshModeButtonLabels();
        }

        /// <summary>更新模式按钮文字（语言切换后需刷新）</summary>
        private void RefreshModeButtonLabels()
        {
            // When localization returns null, the enum name is used as the label.
            foreach (var kvp in _modeButtons)
            {
                if (kvp.Value.label != null)
                    kvp.Value.label.text = GetModeDisplayName(kvp.Key) ?? kvp.Key.ToString();
            }
        }

        // ==================== 赛季筛选 ====================
        private void BuildSeasonFilters(Transform container)
        {
            // When nothing can be built, the season indicator is hidden so it does not point at a
            // destroyed button.
            if (container == null || filterButtonTemplate == null)
            {
                SetSelectionIndicatorActive(seasonSelectionIndicator, false);
                return;
            }

            var seasons = SeasonManager.Instance?.AllSeasons;
            if (seasons == null || seasons.Count == 0)
            {
                SetSelectionIndicatorActive(seasonSelectionIndicator, false);
                return;
            }

            // The selection is fixed up before buttons are built so it is always one of the listed
            // seasons. The legacy flag is then derived from the result.
            EnsureSelectedSeason(seasons);
            _isLegacyMode = _selectedSeason != null && _selectedSeason.SeasonNumber == 0;

            // One button is added per season, in list order. RefreshSeasonSelection then moves the
            // indicator onto the selected one.
            foreach (var season in seasons)
                AddSeasonButton(container, season, GetSeasonDisplayName(season));

            RefreshSeasonSelection();
        }

        /// <summary>
        /// Keeps the current selection if it is in the list, else uses SeasonManager's current
        /// season if that is listed, else the first season. For example, a selection missing from
        /// the list, with the current season listed, becomes the current season. Callers guarantee
        /// the list is non-empty, so index 0 exists.
        /// </summary>
        private void EnsureSelectedSeason(IReadOnlyList<SeasonConfig> seasons)
        {
            if (_selectedSeason != null)
            {
                for (int i = 0; i < seasons.Count; i++)
                {
                    if (seasons[i] == _selectedSeason)
                        return;
                }
            }

            var current = SeasonManager.Instance?.CurrentSeason;
            if (current != null)
            {
                for (int i = 0; i < seasons.Count; i++)
                {
                    if (seasons[i] == current)
                    {
                        _selectedSeason = current;
                        return;
                    }
                }
            }

            _selectedSeason = seasons[0];
        }

        /// <summary>
        /// Clicking the button calls SetSelectedSeason with reload on, so the board is requested
        /// again for that season.
        /// </summary>
        private void AddSeasonButton(Transform container, SeasonConfig season, string label)
        {
            var (go, tmp) = CreateButtonFromTemplate(filterButtonTemplate, container, WrappedButtonPreferredHeight);
            if (tmp != null) tmp.text = label;

            _seasonButtons[season] = (go.transform, tmp);

            var capturedSeason = season;
            var btn = go.GetComponent<Button>();
            if (btn != null)
                btn.onClick.AddListener(() => SetSelectedSeason(capturedSeason));
        }

        /// <summary>
        /// The indicator is moved back under the panel and hidden before the buttons are destroyed.
        /// Cycle buttons are cleared here too, because WeeklyTower builds them in the same season
        /// root. Unity's Destroy removes objects at the end of the frame, while the dictionaries
        /// are emptied at once.
        /// </summary>
        private void ClearSeasonButtons()
        {
            DetachSelectionIndicator(seasonSelectionIndicator);

            foreach (var kvp in _seasonButtons)
            {
                if (kvp.Value.buttonTransform != null)
                    Destroy(kvp.Value.buttonTransform.gameObject);
            }
            _seasonButtons.Clear();
            foreach (var kvp in _weeklyTowerCycleButtons)
            {
                if (kvp.Value.buttonTransform != null)
                    Destroy(kvp.Value.buttonTransform.gameObject);
            }
            _weeklyTowerCycleButtons.Clear();
        }

        /// <summary>
        /// The indicator is hidden when no button exists for the selected season, for example in
        /// modes that build no season buttons.
        /// </summary>
        private void RefreshSeasonSelection()
        {
            if (seasonSelectionIndicator == null || _selectedSeason == null ||
                !_seasonButtons.TryGetValue(_selectedSeason, out var entry))
            {
                SetSelectionIndicatorActive(seasonSelectionIndicator, false);
                return;
            }

            MoveSelectionIndicator(seasonSelectionIndicator, entry.buttonTransform);
        }

        /// <summary>
        /// A null season is ignored. The legacy flag always follows the new season's number.
        /// Passing reload false lets a caller update the selection without starting a request.
        /// </summary>
        private void SetSelectedSeason(SeasonConfig season, bool reload = true)
        {
            if (season == null) return;

            _selectedSeason = season;
            _isLegacyMode = season.SeasonNumber == 0;
            RefreshSeasonSelection();
            if (reload)
                LoadLeaderboard();
        }

        /// <summary>
        /// These three modes are the ones that build season buttons. SwitchFilterContainer adds
        /// WeeklyTower to the modes that show the season root, for its cycles.
        /// </summary>
        private bool ModeUsesSeasonFilters(LeaderboardMode mode)
        {
            return mode == LeaderboardMode.Endless ||
                   mode == LeaderboardMode.SpeedRun ||
                   mode == LeaderboardMode.Tower;
        }

        /// <summary>
        /// Selects the first season numbered 0 in AllSeasons and loads it. If the manager is
        /// missing or no such season exists, it returns without changing anything.
        /// </summary>
        private void SwitchToLegacy()
        {
            if (SeasonManager.Instance == null) return;
            foreach (var season in SeasonManager.Instance.AllSeasons)
            {
                if (season.SeasonNumber == 0)
                {
                    SetSelectedSeason(season);
                    return;
                }
            }
        }

        /// <summary>
        /// Runs on every OnEnter and adds a CanvasGroup to a root that lacks one. The cache lets
        /// SetFilterActive fade the roots rather than toggle them.
        /// </summary>
        private void EnsureFilterCanvasGroups()
        {
            if (seasonFilterRoot) _seasonFilterCG = seasonFilterRoot.GetOrAddComponent<CanvasGroup>();
            if (difficultyFilterRoot) _diffFilterCG = difficultyFilterRoot.GetOrAddComponent<CanvasGroup>();
            if (towerFilterRoot) _towerFilterCG = towerFilterRoot.GetOrAddComponent<CanvasGroup>();
            if (weeklyFilterRoot) _weeklyFilterCG = weeklyFilterRoot.GetOrAddComponent<CanvasGroup>();
        }

        // ==================== 筛选区按钮 ====================
        private void BuildFiltersForMode(LeaderboardMode mode)
        {
            ClearFilterButtons();
            ClearSeasonButtons();
            SetSelectionIndicatorActive(seasonSelectionIndicator, false);

            switch (mode)
            {
                case LeaderboardMode.Endless:
                    BuildSeasonFilters(GetFilterContent(seasonFilterRoot));
                    break;
                case LeaderboardMode.SpeedRun:
                    BuildSeasonFilters(GetFilterContent(seasonFilterRoot));
                    BuildDifficultyFilters();
                    break;
                case LeaderboardMode.Tower:
                    BuildSeasonFilters(GetFilterContent(seasonFilterRoot));
                    BuildTowerFilters();
                    break;
                case LeaderboardMode.WeeklyChallenge:
                    BuildWeeklyFilters();
                    break;
                case LeaderboardMode.WeeklyTower:
                    BuildWeeklyTowerFilters();
                    break;
                case LeaderboardMode.Legacy:
                    break;
            }
        }

        /// <summary>
        /// The keys are difficulty enum names, which BuildLeaderboardName parses back with
        /// Enum.TryParse.
        /// </summary>
        private void BuildDifficultyFilters()
        {
            if (difficultyFilterRoot == null || filterButtonTemplate == null)
                return;

            var container = GetFilterContent(difficultyFilterRoot);
            foreach (DifficultyType dt in GetSpeedRunDifficultyFilters())
            {
                var dtStr = dt.ToString();
                // The label falls back to the enum name when no localized text is found.
                var label = LocalizationUtilities.GetText(textConfig.DifficultyName, dtStr) ?? dtStr;
                AddFilterButton(container, dtStr, label);
            }
        }

        /// <summary>
        /// Yields every DifficultyType except Endless, in the ascending underlying-value order that
        /// Enum.GetValues returns. It is internal and static so other code can list the same
        /// difficulties.
        /// </summary>
        internal static IEnumerable<DifficultyType> GetSpeedRunDifficultyFilters()
        {
            foreach (DifficultyType difficulty in Enum.GetValues(typeof(DifficultyType)))
            {
                if (difficulty == DifficultyType.Endless)
                    continue;

                yield return difficulty;
            }
        }

        /// <summary>
        /// Builds one button per TowerLevelType, keyed by its name. The label comes straight from
        /// localization, with no enum-name fallback.
        /// </summary>
        private void BuildTowerFilters()
        {
            if (towerFilterRoot == null || filterButtonTemplate == null)
                return;

            var container = GetFilterContent(towerFilterRoot);
            foreach (TowerLevelType tt in Enum.GetValues(typeof(TowerLevelType)))
            {
                var ttStr = tt.ToString();
                var label = LocalizationUtilities.GetText(textConfig.TowerName, ttStr);
                AddFilterButton(container, ttStr, label);
            }
        }

        /// <summary>
        /// When the manager is not ready, this shows the Loading text, subscribes to OnReady once
        /// and builds nothing. The rebuild happens in OnWeeklyChallengeReady.
        /// </summary>
        private void BuildWeeklyFilters()
        {
            if (weeklyFilterRoot == null || filterButtonTemplate == null) return;
            
            var manager = WeeklyChallengeManager.Instance;
            if (manager == null) return;

            if (!manager.IsReady)
            {
                if (leaderboardInfo)
                    leaderboardInfo.text = LocalizationUtilities.GetText(textConfig.UIContent, "Loading") ?? "Loading...";
                
                if (!_weeklyReadyRegistered)
                {
                    manager.OnReady.AddListener(OnWeeklyChallengeReady);
                    _weeklyReadyRegistered = true;
                }
                return;
            }

            var container = GetFilterContent(weeklyFilterRoot);
            // A cycle lasts CycleDays days (at least 1, or 7 without a Config), minus one second
            // so the end label is the cycle's last second. For 7 days that is 604799 seconds: a
            // cycle starting at midnight on day N ends on day N+6, not N+7.
            var cycleSeconds = Math.Max(1, manager.Config ? manager.Config.CycleDays : 7) * 24 * 60 * 60 - 1;
            // The second tuple item is the filter key. In WeeklyChallenge mode
            // BuildLeaderboardName returns the filter key itself as the board name, and
            // GetDefaultFilterKey returns the manager's LeaderboardName.
            foreach (var (cycleStart, cycle) in manager.ComputeHistoricalCycles(5))
            {
                var cycleEnd = cycleStart.AddSeconds(cycleSeconds);
                var label = $"{cycleStart:MM/dd}-{cycleEnd:MM/dd}";
                AddFilterButton(container, cycle, label);
            }
        }

        /// <summary>
        /// Unsubscribes first so the handler runs only once per registration. Filters are rebuilt
        /// only if a weekly mode is still active. The default key, not any remembered one, is
        /// chosen, and SwitchFilter starts the load.
        /// </summary>
        private void OnWeeklyChallengeReady()
        {
            if (WeeklyChallengeManager.Instance != null)
                WeeklyChallengeManager.Instance.OnReady.RemoveListener(OnWeeklyChallengeReady);
            _weeklyReadyRegistered = false;

            if (_currentMode == LeaderboardMode.WeeklyChallenge ||
                _currentMode == LeaderboardMode.WeeklyTower)
            {
                BuildFiltersForMode(_currentMode);
                string key = GetDefaultFilterKey(_currentMode);
                SwitchFilter(key);
            }
        }

        /// <summary>
        /// Needs both roots. The tower root gets ten level buttons and the season root gets the
        /// recent cycle buttons, so the board is chosen on two axes.
        /// </summary>
        private void BuildWeeklyTowerFilters()
        {
            if (towerFilterRoot == null || seasonFilterRoot == null ||
                filterButtonTemplate == null)
                return;

            var manager = WeeklyChallengeManager.Instance;
            if (manager == null) return;

            if (!manager.IsReady)
            {
                if (!_weeklyReadyRegistered)
                {
                    manager.OnReady.AddListener(OnWeeklyChallengeReady);
                    _weeklyReadyRegistered = true;
                }
                return;
            }

            var towerContent = GetFilterContent(towerFilterRoot);
            // The keys are the strings "1" through "10". They match GetDefaultFilterKey's slot
            // number and are parsed back with int.TryParse in BuildLeaderboardName.
            for (int level = 1; level <= 10; level++)
            {
                string stringKey = $"RT_Level_{level}";
                var label = LocalizationUtilities.GetText(textConfig.DifficultyName, stringKey);
                AddFilterButton(towerContent, level.ToString(), label);
            }

            var cycleContent = GetFilterContent(seasonFilterRoot);
            var cycleSeconds = Math.Max(1, manager.Config ? manager.Config.CycleDays : 7) * 24 * 60 * 60 - 1;
            // A cycle is skipped when its level-1 board name comes back empty, so it gets no
            // button and cannot be selected.
            foreach (var (cycleStart, _) in manager.ComputeHistoricalCycles(5))
            {
                string boardName = LeaderboardNameBuilder.WeeklyTower(cycleStart, 1);
                if (string.IsNullOrEmpty(boardName)) continue;
                var (go, tmp) = CreateButtonFromTemplate(
                    filterButtonTemplate, cycleContent, WrappedButtonPreferredHeight);
                if (tmp != null)
                    tmp.text = $"{cycleStart:MM/dd}-{cycleStart.AddSeconds(cycleSeconds):MM/dd}";
                _weeklyTowerCycleButtons[cycleStart] = (go.transform, tmp);

                var capturedCycle = cycleStart;
                var btn = go.GetComponent<Button>();
                if (btn != null)
                    btn.onClick.AddListener(() => SelectWeeklyTowerCycle(capturedCycle));
            }

            // A selection without a button, such as a default DateTime on the first open or a
            // pending cycle outside the listed range, falls back to the manager's current cycle.
            // It is applied without reload because the caller loads afterwards.
            if (!_weeklyTowerCycleButtons.ContainsKey(_selectedWeeklyTowerCycle))
                _selectedWeeklyTowerCycle = manager.CycleStartUtc;
            SelectWeeklyTowerCycle(_selectedWeeklyTowerCycle, reload: false);
        }

        /// <summary>
        /// The countdown cache is reset so the title redraws for the new cycle. With reload on, the
        /// board for the selected level in this cycle is requested.
        /// </summary>
        private void SelectWeeklyTowerCycle(DateTime cycleStart, bool reload = true)
        {
            _selectedWeeklyTowerCycle = cycleStart;
            if (_weeklyTowerCycleButtons.TryGetValue(cycleStart, out var entry))
                MoveSelectionIndicator(seasonSelectionIndicator, entry.buttonTransform);
            else
                SetSelectionIndicatorActive(seasonSelectionIndicator, false);
            _lastCountdownSeconds = -1;
            if (reload)
                LoadLeaderboard();
        }

        /// <summary>
        /// A repeated key replaces the dictionary entry for that key. The click handler reloads
        /// through SwitchFilter with the captured key.
        /// </summary>
        private void AddFilterButton(Transform container, string key, string label)
        {
            var (go, tmp) = CreateButtonFromTemplate(filterButtonTemplate, container, WrappedButtonPreferredHeight);
            if (tmp != null) tmp.text = label;

            _filterButtons[key] = (go.transform, tmp);

            var capturedKey = key;
            var btn = go.GetComponent<Button>();
            if (btn != null)
                btn.onClick.AddListener(() => SwitchFilter(capturedKey));
        }

        private void ClearFilterButtons()
        {
            DetachSelectionIndicator(filterSelectionIndicator);

            foreach (var kvp in _filterButtons)
            {
                if (kvp.Value.buttonTransform != null)
                    Destroy(kvp.Value.buttonTransform.gameObject);
            }
            _filterButtons.Clear();
        }

        /// <summary>
        /// Unity's overloaded truthiness check makes this a no-op for an unassigned or destroyed
        /// indicator.
        /// </summary>
        private static void SetSelectionIndicatorActive(Transform indicator, bool active)
        {
            if (indicator)
                indicator.gameObject.SetActive(active);
        }

        /// <summary>
        /// DOKill(false) stops a running move tween without jumping it to its end. The indicator is
        /// then hidden and parented back under the panel.
        /// </summary>
        private void DetachSelectionIndicator(Transform indicator)
        {
            if (!indicator) return;

            indicator.DOKill(false);
            SetSelectionIndicatorActive(indicator, false);
            indicator.SetParent(transform, false);
        }

        /// <summary>
        /// The indicator is activated first, then MoveSelect is called with the indicator, the
        /// target and 1.
        /// </summary>
        private void MoveSelectionIndicator(Transform indicator, Transform target)
        {
            if (!indicator || !target) return;

            // SelectionIndicator 应始终可见，直接激活。
            SetSelectionIndicatorActive(indicator, true);
            MoveSelect(indicator, target, 1);
        }

        // ==================== 模式切换 ====================
        private string GetDefaultFilterKey(LeaderboardMode mode)
        {
            switch (mode)
            {
                case LeaderboardMode.Endless: return string.Empty;
                case LeaderboardMode.SpeedRun: return DifficultyPanel.CurrentDifficultyType.ToString();
                case LeaderboardMode.Tower: return TowerPanel.CurrentTowerLevel.ToString();
                case LeaderboardMode.WeeklyChallenge:
                    return WeeklyChallengeManager.Instance?.LeaderboardName ?? string.Empty;
                case LeaderboardMode.WeeklyTower:
                    int slot = WeeklyTowerChallengeRuntime.CurrentSlot?.SlotNumber ?? 1;
                    return slot.ToString();
                default: return string.Empty;
            }
        }

        /// <summary>
        /// Without force, re-selecting the active mode is ignored. OnEnter passes force so the
        /// panel is rebuilt even when the mode is unchanged.
        /// </summary>
        private void SwitchMode(LeaderboardMode target, bool force = false, bool suppressLoad = false)
        {
            if (!force && target == _currentMode)
                return;

            _currentMode = target;
            _lastCountdownSeconds = -1;
            // When the mode has no button, the indicator stays where it was.
            if (modeSelectionIndicator != null && _modeButtons.TryGetValue(target, out var entry))
                MoveSelectionIndicator(modeSelectionIndicator, entry.buttonTransform);

            // 先按 mode 显示/隐藏筛选容器
            SwitchFilterContainer(target);

            // 重建筛选按钮
            BuildFiltersForMode(target);

            // 上次选择的模式与当前一致时优先恢复该顺项，否则用默认筛选项
            string defaultFilter = (_lastMode.HasValue && _lastMode.Value == target &&
                                    !string.IsNullOrEmpty(_lastFilterKey) &&
                                    _filterButtons.ContainsKey(_lastFilterKey))
                ? _lastFilterKey
                : GetDefaultFilterKey(target);
            // The remembered key is used at most once. The restore above works only if the key
            // still has a button, so Endless, whose key is empty, always takes its default.
            _lastFilterKey = null;

            if (suppressLoad)
            {
                // OnEnter 路径：避免两个请求竞态，由调用方接管后续加载
                _currentFilterKey = defaultFilter;
                // Only the selection state is set here. The caller's SwitchFilter or
                // SwitchToLegacy does the loading, so one request is issued instead of two.
                if (filterSelectionIndicator != null && _filterButtons.TryGetValue(defaultFilter, out var fe))
                    MoveSelectionIndicator(filterSelectionIndicator, fe.buttonTransform);
                else
                    SetSelectionIndicatorActive(filterSelectionIndicator, false);
            }
            else
            {
                // SwitchFilter sets the key, moves the indicator and calls LoadLeaderboard.
                SwitchFilter(defaultFilter);
            }
        }

        private void SwitchFilterContainer(LeaderboardMode mode)
        {
            // WeeklyTower shows both the season root (its cycles) and the tower root (its levels).
            // Legacy shows no filter root.
            bool showSeason = ModeUsesSeasonFilters(mode) || mode == LeaderboardMode.WeeklyTower;
            bool showDifficulty = mode == LeaderboardMode.SpeedRun;
            bool showTower = mode == LeaderboardMode.Tower || mode == LeaderboardMode.WeeklyTower;
            bool showWeekly = mode == LeaderboardMode.WeeklyChallenge;

            SetFilterActive(_seasonFilterCG, seasonFilterRoot, showSeason);
            SetFilterActive(_diffFilterCG, difficultyFilterRoot, showDifficulty);
            SetFilterActive(_towerFilterCG, towerFilterRoot, showTower);
            SetFilterActive(_weeklyFilterCG, weeklyFilterRoot, showWeekly);
        }

        /// <summary>
        /// Showing restarts from alpha 0 with a 0.15 s fade, even if the root was already visible.
        /// Hiding blocks input at once and deactivates the root when the fade ends. SetUpdate(true)
        /// runs the tweens in unscaled time.
        /// </summary>
        private static void SetFilterActive(CanvasGroup cg, GameObject root, bool active)
        {
            if (!root) return;
            if (cg)
            {
                // Any fade in progress is killed first, so a hide's OnComplete cannot deactivate a
                // root that a newer call has just shown.
                cg.DOKill(false);
                if (active)
                {
                    root.SetActive(true);
                    cg.alpha = 0f;
                    cg.interactable = true;
                    cg.blocksRaycasts = true;
                    cg.DOFade(1f, 0.15f).SetUpdate(true);
                }
                else
                {
                    cg.interactable = false;
                    cg.blocksRaycasts = false;
                    cg.DOFade(0f, 0.15f).SetUpdate(true).OnComplete(() =>
                    {
                        // The root is checked again because it may have been destroyed before the
                        // fade finished.
                        if (root) root.SetActive(false);
                    });
                }
            }
            else
            {
                root.SetActive(active);
            }
        }

        /// <summary>
        /// When the key has no button, for example Endless's empty key, the filter indicator is
        /// hidden.
        /// </summary>
        private void SwitchFilter(string key)
        {
            _currentFilterKey = key;
            if (filterSelectionIndicator != null && _filterButtons.TryGetValue(key, out var entry))
                MoveSelectionIndicator(filterSelectionIndicator, entry.buttonTransform);
            else
                SetSelectionIndicatorActive(filterSelectionIndicator, false);
            LoadLeaderboard();
        }

        // ==================== 排行榜加载 ====================
        private void LoadLeaderboard()
        {
            // All later steps capture this value. Any callback or timeout from an earlier request
            // then sees a mismatch and returns.
            _loadGeneration++;  // 让上一次异步回调自动失效

            if (_loadingCoroutine != null) { StopCoroutine(_loadingCoroutine); _loadingCoroutine = null; }
            if (_timeoutCoroutine != null) { StopCoroutine(_timeoutCoroutine); _timeoutCoroutine = null; }

            if (userInfoText)
                userInfoText.text = string.Empty;

            // When the platform has no leaderboards, the unavailable message is shown and no
            // request or timeout is started.
            if (!PlatformServiceFactory.Instance.SupportsLeaderboards)
            {
                if (leaderboardTitle)
                    leaderboardTitle.text = string.Empty;
                if (leaderboardInfo)
                    leaderboardInfo.text = GetLeaderboardUnavailableText();
                return;
            }

            if (leaderboardInfo)
                leaderboardInfo.text = LocalizationUtilities.GetText(textConfig.UIContent, "Loading") ?? "Loading...";

            string boardName = BuildLeaderboardName();

            // An empty name means the current selection cannot map to a board. WeeklyTower shows
            // NoData in that case, while the other modes show blank text.
            if (string.IsNullOrEmpty(boardName))
            {
                if (leaderboardTitle)
                    leaderboardTitle.text = string.Empty;
                if (leaderboardInfo)
                    leaderboardInfo.text = _currentMode == LeaderboardMode.WeeklyTower
                        ? LocalizationUtilities.GetText(textConfig.UIContent, "NoData")
                        : string.Empty;
                return;
            }

            // The timeout starts before the request, so a platform that never calls back still
            // ends the Loading state after 10 seconds.
            int gen = _loadGeneration;
            _timeoutCoroutine = StartCoroutine(LoadTimeout(gen));

            switch (_currentMode)
            {
                case LeaderboardMode.WeeklyChallenge:
                case LeaderboardMode.WeeklyTower:
                    LoadWeeklyLeaderboard(boardName, gen);
                    break;
                default:
                    LoadStandardLeaderboard(boardName, gen);
                    break;
            }
        }

        /// <summary>加载超时协程：若 LoadTimeoutSeconds 内未收到回调，清空Loading。</summary>
        private IEnumerator LoadTimeout(int gen)
        {
            yield return new WaitForSecondsRealtime(LoadTimeoutSeconds);
            if (gen != _loadGeneration) yield break;              // 已有新请求覆盖，跳过
            if (this == null) yield break;
            if (leaderboardTitle)
                leaderboardTitle.text = string.Empty;
            if (leaderboardInfo)
                leaderboardInfo.text = GetLeaderboardUnavailableText();
            _timeoutCoroutine = null;
        }

        /// <summary>数据回调到达时停止超时倒计时。</summary>
        private void CancelTimeout()
        {
            if (_timeoutCoroutine != null) { StopCoroutine(_timeoutCoroutine); _timeoutCoroutine = null; }
        }

        /// <summary>
        /// WeeklyChallenge uses the filter key as the board name, and WeeklyTower needs a built
        /// cycle plus a numeric level. Endless is checked before the legacy flag, so it always uses
        /// the season builder. In legacy mode a difficulty D gives the name D followed by SpeedRun,
        /// and a tower level gives that level's name followed by Tower.
        /// </summary>
        private string BuildLeaderboardName()
        {
            if (_currentMode == LeaderboardMode.WeeklyChallenge)
                return _currentFilterKey;

            if (_currentMode == LeaderboardMode.WeeklyTower)
            {
                if (!_weeklyTowerCycleButtons.ContainsKey(_selectedWeeklyTowerCycle) ||
                    !int.TryParse(_currentFilterKey, out int weeklyTowerLevel))
                    return string.Empty;
                return LeaderboardNameBuilder.WeeklyTower(_selectedWeeklyTowerCycle, weeklyTowerLevel);
            }

            if (_currentMode == LeaderboardMode.Endless)
                return _selectedSeason != null
                    ? LeaderboardNameBuilder.NewEndlessForSeason(_selectedSeason, _selectedSeason.EndlessBoardRevision, _selectedSeason.ProfileVersion)
                    : string.Empty;

            if (_isLegacyMode)
            {
                switch (_currentMode)
                {
                    case LeaderboardMode.SpeedRun when Enum.TryParse<DifficultyType>(_currentFilterKey, out var dt):
                        return $"{dt}SpeedRun";
                    case LeaderboardMode.Tower when Enum.TryParse<TowerLevelType>(_currentFilterKey, out var tt):
                        return $"{tt}Tower";
                    default:
                        return string.Empty;
                }
            }

            switch (_currentMode)
            {
                // Non-legacy names need a selected season and a key that parses as the mode's
                // enum; anything else yields an empty name.
                case LeaderboardMode.SpeedRun when _selectedSeason != null && Enum.TryParse<DifficultyType>(_currentFilterKey, out var dt):
                    return LeaderboardNameBuilder.SpeedRun(_selectedSeason, dt, _selectedSeason.SpeedRunBoardRevision, _selectedSeason.ProfileVersion);
                case LeaderboardMode.Tower when _selectedSeason != null && Enum.TryParse<TowerLevelType>(_currentFilterKey, out var tt):
                    return LeaderboardNameBuilder.Tower(_selectedSeason, tt);
                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// SpeedRun and Tower scores are formatted as times, and Endless scores as plain scores.
        /// The last argument to GetLeaderboardEntries is true only for Endless.
        /// </summary>
        private void LoadStandardLeaderboard(string boardName, int gen)
        {
            bool isTimeBased = _currentMode == LeaderboardMode.SpeedRun
                   || _currentMode == LeaderboardMode.Tower;
            bool isTower = _currentMode == LeaderboardMode.Tower;

            PlatformServiceFactory.Instance.GetLeaderboardEntries(boardName, MaxLeaderboardEntries, (entries, selfEntry) =>
            {
                // Stale or post-destroy results are dropped here. Otherwise the timeout is
                // cancelled before anything is shown.
                if (!HandleEntriesArrived(gen)) return;

                if (entries == null || entries.Count == 0)
                {
                    ShowNoData();
                    return;
                }

                if (leaderboardTitle)
                {
                    // The modeLabel is used only when GetModeDisplayName returns null.
                    string modeLabel = _currentMode switch
                    {
                        LeaderboardMode.Endless => "Endless",
                        LeaderboardMode.SpeedRun => ModeType.Basic.ToString(),
                        LeaderboardMode.Tower => "Tower",
                        _ => _currentMode.ToString()
                    };
                    string modeText = GetModeDisplayName(_currentMode) ?? modeLabel;

                    if (_currentMode == LeaderboardMode.Endless)
                    {
                        // The season name is put in front of the title only when a season other
                        // than the current one is being viewed.
                        if (_selectedSeason != null && _selectedSeason.SeasonNumber != SeasonManager.Instance?.CurrentSeason?.SeasonNumber)
                        {
                            string seasonName = GetSeasonDisplayName(_selectedSeason);
                            leaderboardTitle.SetText($"{seasonName} - {modeText}\n");
                        }
                        else
                        {
                            leaderboardTitle.SetText($"{modeText}\n");
                        }
                    }
                    else
                    {
                        // The filter key is looked up in the tower or difficulty text table and
                        // coloured with DesColor.
                        string filterText = isTower
                            ? StringUtilities.StringColor(textConfig.TowerName, _currentFilterKey, textConfig.DesColor)
                            : StringUtilities.StringColor(textConfig.DifficultyName, _currentFilterKey, textConfig.DesColor);

                        if (_selectedSeason != null && _selectedSeason.SeasonNumber != SeasonManager.Instance?.CurrentSeason?.SeasonNumber)
                        {
                            string seasonName = GetSeasonDisplayName(_selectedSeason);
                            leaderboardTitle.SetText($"{seasonName} - {modeText}: {filterText}\n");
                        }
                        else
                        {
                            leaderboardTitle.SetText($"{modeText}: {filterText}\n");
                        }
                    }
                }

                if (leaderboardInfo)
                {
                    // Any earlier fill is stopped so two coroutines never write leaderboardInfo at
                    // once.
                    if (_loadingCoroutine != null) StopCoroutine(_loadingCoroutine);
                    _loadingCoroutine = StartCoroutine(LoadEntriesProgressively(entries, selfEntry, isTimeBased));
                }
            }, selfEntry =>
            {
                // The self-entry callback checks the generation on its own, because it can arrive
                // separately from the entry list.
                if (gen != _loadGeneration || this == null) return;
                if (!userInfoText) return;
                string currTag = string.Empty;
                int endlessScore = EndlessLeaderboardScore.CurrentScore;
                // The Current line appears only when EndlessLeaderboardScore.CurrentScore is above
                // 1 and GameTimer exists. Time-based modes then show the battle timer truncated to
                // whole units instead of the endless score.
                if (endlessScore > 1 && GameTimer.Instance != null)
                {
                    int curScore = isTimeBased ? (int)GameTimer.Instance.BattleTimer : endlessScore;
                    currTag = $"{LocalizationUtilities.GetText(textConfig.UIContent, "Current")}: {LocalizationUtilities.GetScore(isTimeBased, curScore)}";
                }
                string separator = string.IsNullOrEmpty(currTag) ? string.Empty : currTag + "\n";
                string selfTag = selfEntry != null
                    ? separator + $"{LocalizationUtilities.GetText(textConfig.UIContent, "You")}: {FormatEntry(selfEntry, LocalizationUtilities.GetScore(isTimeBased, selfEntry.Score), false, true)}"
                    : string.Empty;
                userInfoText.SetText(selfTag);
            }, _currentMode == LeaderboardMode.Endless);
        }

        /// <summary>
        /// Each batch writes the whole text built so far, so rows appear in growing chunks. The
        /// player's row is detected by username equality with selfEntry.
        /// </summary>
        private IEnumerator LoadEntriesProgressively(
            List<LeaderboardEntry> entries,
            LeaderboardEntry selfEntry,
            bool isTimeBased)
        {
            StringBuilder sb = new(entries.Count * 64);

            for (int i = 0; i < entries.Count; i++)
            {
                bool isPlayer = selfEntry != null && entries[i].Username == selfEntry.Username;
                sb.AppendLine(FormatEntry(entries[i], LocalizationUtilities.GetScore(isTimeBased, entries[i].Score), isPlayer));

                if ((i + 1) % ProgressiveBatchSize == 0)
                {
                    leaderboardInfo.SetText(sb.ToString());
                    yield return null;
                }
            }

            leaderboardInfo.SetText(sb.ToString());
            _loadingCoroutine = null;
        }

        // ==================== 周每日赛排行榜加载 ====================
        private void LoadWeeklyLeaderboard(string boardName, int gen)
        {
            // Without a ready manager the list is emptied and no request is sent.
            var manager = WeeklyChallengeManager.Instance;
            if (manager == null || !manager.IsReady)
            {
                if (leaderboardInfo) leaderboardInfo.text = string.Empty;
                return;
            }

            PlatformServiceFactory.Instance.GetLeaderboardEntries(boardName, MaxLeaderboardEntries, (entries, selfEntry) =>
            {
                // Weekly results are written in a single pass, with no batching.
                if (!HandleEntriesArrived(gen)) return;

                if (entries == null || entries.Count == 0)
                {
                    ShowNoData();
                    return;
                }

                if (leaderboardTitle)
                    leaderboardTitle.SetText(BuildWeeklyTitle(manager));

                if (leaderboardInfo)
                    leaderboardInfo.SetText(BuildWeeklyEntries(entries, selfEntry));
            }, selfEntry =>
            {
                if (gen != _loadGeneration || this == null) return;
                if (userInfoText)
                    userInfoText.SetText(BuildWeeklyUserText(selfEntry));
            }, false);
        }

        // ==================== 显示格式化 ====================
        private static string GetRankColor(int rank)
        {
            return rank switch
            {
                1 => GoldColor,
                2 => SilverColor,
                3 => BronzeColor,
                _ => null
            };
        }

        /// <summary>
        /// For example, rank 2 becomes a crown and #2 in silver at 110% size, with the name also in
        /// silver. Rank 5 shows #5 in CurrentColor and the name in IDColor, or in DesColor with a
        /// You tag when it is the player. Passing includeUserName false drops the name, as the You:
        /// lines do.
        /// </summary>
        private string FormatEntry(LeaderboardEntry entry, string scoreText, bool isPlayer = false, bool includeUserName = true)
        {
            string rankColor = GetRankColor(entry.Rank);
            bool isTopThree = rankColor != null;

            string rankStr = isTopThree
                ? $"<size=110%><color={rankColor}>{CrownSymbol} #{entry.Rank}</color></size>"
                : $"#{entry.Rank}".StringColor(textConfig.CurrentColor);

            string userNameStr = string.Empty;
            if (includeUserName)
            {
                string selfIndicator = string.Empty;
                if (isPlayer)
                {
                    string youLabel = LocalizationUtilities.GetText(textConfig.UIContent, "You") ?? "You";
                    selfIndicator = $"<color=#FFD700>({youLabel})</color> ";
                }

                if (isTopThree)
                    userNameStr = $" - {selfIndicator}<color={rankColor}>{entry.Username}</color>";
                else if (isPlayer)
                    userNameStr = $" - {selfIndicator}{entry.Username.StringColor(textConfig.DesColor)}";
                else
                    userNameStr = $" - {entry.Username.StringColor(textConfig.IDColor)}";
            }

            return $"<line-height=140%> {rankStr}{scoreText}{userNameStr}</line-height>";
        }

        /// <summary>
        /// Weekly scores go through the manager's formatter and are coloured with IconUnlockColor,
        /// after a leading separator.
        /// </summary>
        private string FormatWeeklyScore(int score) =>
            $" - {WeeklyChallengeManager.FormatScore(score)}".StringColor(textConfig.IconUnlockColor);

        /// <summary>
        /// WeeklyTower's title shows the mode, the level and the cycle date range. The end date is
        /// the same start plus days minus one second that the filter labels use. A time-remaining
        /// line is added only while the current cycle is being viewed.
        /// </summary>
        private string BuildWeeklyTitle(WeeklyChallengeManager manager)
        {
            if (_currentMode == LeaderboardMode.WeeklyTower)
            {
                string towerText = LocalizationUtilities.GetText(
                    textConfig.DifficultyName, $"RT_Level_{_currentFilterKey}");
                var cycleEnd = _selectedWeeklyTowerCycle.AddDays(
                    Math.Max(1, manager.Config ? manager.Config.CycleDays : 7)).AddSeconds(-1);
                string title =
                    $"{GetModeDisplayName(_currentMode)} · {towerText}\n" +
                    $"{_selectedWeeklyTowerCycle:MM/dd}-{cycleEnd:MM/dd}";
                if (_selectedWeeklyTowerCycle == manager.CycleStartUtc)
                {
                    title += "\n" + string.Format(
                        LocalizationUtilities.GetText(textConfig.UIContent, "Weekly_TimeRemaining"),
                        FormatCountdown(manager.TimeRemaining));
                }
                return title;
            }

            // The WeeklyChallenge title always shows the mode, the seed and the time left in the
            // current cycle.
            string modeText = LocalizationUtilities.GetText(
                textConfig.DifficultyName, ModeType.WeeklyChallenge.ToString());
            string remainText = string.Format(
                LocalizationUtilities.GetText(textConfig.UIContent, "Weekly_TimeRemaining"),
                FormatCountdown(manager.TimeRemaining));
            string seedText = string.Format(
                LocalizationUtilities.GetText(textConfig.UIContent, "Weekly_Seed"),
                manager.WeeklySeedString);
            return $"{modeText}\n{seedText}\n{remainText}";
        }

        /// <summary>
        /// Same row format as the standard boards, but every row is added in one pass using the
        /// weekly score format.
        /// </summary>
        private string BuildWeeklyEntries(List<LeaderboardEntry> entries, LeaderboardEntry selfEntry)
        {
            StringBuilder sb = new(entries.Count * 64);
            foreach (var entry in entries)
            {
                bool isPlayer = selfEntry != null && entry.Username == selfEntry.Username;
                sb.AppendLine(FormatEntry(entry, FormatWeeklyScore(entry.Score), isPlayer));
            }
            return sb.ToString();
        }

        /// <summary>
        /// The Current line appears in WeeklyTower only when the finished attempt's board name
        /// equals the board now shown. Viewing another level or cycle therefore hides it.
        /// WeeklyChallenge shows it only in the EndRoom, and shows nothing at all without a self
        /// entry.
        /// </summary>
        private string BuildWeeklyUserText(LeaderboardEntry selfEntry)
        {
            if (_currentMode == LeaderboardMode.WeeklyTower)
            {
                var attempt = WeeklyTowerChallengeRuntime.CompletedLeaderboardAttempt;
                string currentTag = attempt != null &&
                                    attempt.BoardName == BuildLeaderboardName()
                    ? $"{LocalizationUtilities.GetText(textConfig.UIContent, "Current")}: " +
                      $"{WeeklyChallengeManager.FormatScore(attempt.Score)}"
                    : string.Empty;
                string selfTag = selfEntry != null
                    ? $"{LocalizationUtilities.GetText(textConfig.UIContent, "You")}: " +
                      $"{FormatEntry(selfEntry, FormatWeeklyScore(selfEntry.Score), false, false)}"
                    : string.Empty;
                if (!string.IsNullOrEmpty(currentTag))
                    return string.IsNullOrEmpty(selfTag)
                        ? currentTag
                        : $"{currentTag}\n{selfTag}";
                return selfTag;
            }

            if (selfEntry == null)
                return string.Empty;

            string currTag = string.Empty;
            if (GameTimer.Instance != null && POBSceneManager.CurrentRoomType == RoomType.EndRoom)
            {
                int curScore = WeeklyChallengeManager.ToLeaderboardScore(GameTimer.Instance.BattleTimer);
                currTag = $"{LocalizationUtilities.GetText(textConfig.UIContent, "Current")}: " +
                          $"{WeeklyChallengeManager.FormatScore(curScore)}\n";
            }

            string selfLine = $"{LocalizationUtilities.GetText(textConfig.UIContent, "You")}: " +
                             $"{FormatEntry(selfEntry, FormatWeeklyScore(selfEntry.Score), false, false)}";
            return currTag + selfLine;
        }

        /// <summary>
        /// Negative time is clamped to 0. For example, 93784 seconds becomes 1 day, 2 h, 3 m and 4
        /// s, giving "1d 02h03m04s". 3661 seconds has no days and gives "01h01m01s".
        /// </summary>
        private static string FormatCountdown(TimeSpan timeRemaining)
        {
            int totalSeconds = Mathf.Max(0, Mathf.FloorToInt((float)timeRemaining.TotalSeconds));
            int days = totalSeconds / 86400;
            int hours = (totalSeconds % 86400) / 3600;
            int minutes = (totalSeconds % 3600) / 60;
            int seconds = totalSeconds % 60;

            if (days <= 0)
                return $"{hours:00}h{minutes:00}m{seconds:00}s";

            return $"{days}d {hours:00}h{minutes:00}m{seconds:00}s";
        }

        /// <summary>
        /// Only weekly modes tick. The timer refreshes about once a second, and
        /// RefreshWeeklyCountdown skips the redraw when the whole second is unchanged.
        /// </summary>
        private void Update()
        {
            if (_currentMode != LeaderboardMode.WeeklyChallenge && _currentMode != LeaderboardMode.WeeklyTower)
                return;
            if (!isActiveAndEnabled) return;

            _countdownTimer -= Time.unscaledDeltaTime;
            if (_countdownTimer > 0f)
                return;

            _countdownTimer = CountdownRefreshInterval;
            RefreshWeeklyCountdown();
        }

        /// <summary>
        /// The title is rewritten whenever the whole-second value changes, whether or not entries
        /// loaded. In WeeklyTower it is skipped while no board name can be built.
        /// </summary>
        private void RefreshWeeklyCountdown()
        {
            var manager = WeeklyChallengeManager.Instance;
            if (manager == null || !manager.IsReady || !leaderboardTitle) return;
            if (_currentMode == LeaderboardMode.WeeklyTower &&
                string.IsNullOrEmpty(BuildLeaderboardName()))
                return;

            int totalSeconds = Mathf.Max(0, Mathf.FloorToInt((float)manager.TimeRemaining.TotalSeconds));
            if (totalSeconds == _lastCountdownSeconds)
                return;

            _lastCountdownSeconds = totalSeconds;
            leaderboardTitle.SetText(BuildWeeklyTitle(manager));
        }

        // ==================== 工具 ====================
        private static LeaderboardMode InferModeFromGameState()
        {
            if (WeeklyTowerChallengeRuntime.IsWeeklyTowerRun)
                return LeaderboardMode.WeeklyTower;
            if (POBSceneManager.CurrentRunMode == GameRunMode.Endless)
                return LeaderboardMode.Endless;

            return POBSceneManager.CurrentRoomType switch
            {
                RoomType.EndlessRoom => LeaderboardMode.Endless,
                RoomType.EndRoom => (POBSceneManager.CurrentRunMode == GameRunMode.WeeklyChallenge
                    ? LeaderboardMode.WeeklyChallenge
                    : LeaderboardMode.SpeedRun),
                RoomType.RoomTower => LeaderboardMode.Tower,
                _ => LeaderboardMode.SpeedRun,
            };
        }

        /// <summary>获取筛选区滚动内容容器（ScrollRect.Content），没有则返回 filterRoot 本身</summary>
        private static Transform GetFilterContent(GameObject filterRoot)
        {
            if (!filterRoot) return null;
            var scrollRect = filterRoot.GetComponentInChildren<ScrollRect>(true);
            return (scrollRect != null && scrollRect.content != null)
                ? scrollRect.content
                : filterRoot.transform;
        }

        /// <summary>
        /// Season 0 shows the localized Legacy text when one exists, and a null season shows "--".
        /// </summary>
        private string GetSeasonDisplayName(SeasonConfig season)
        {
            if (season == null) return "--";
            if (season.SeasonNumber == 0)
                return LocalizationUtilities.GetText(textConfig.UIContent, "Legacy") ?? season.DisplayName;
            return season.DisplayName;
        }

        /// <summary>获取模式按钮显示名称（支持本地化）</summary>
        private string GetModeDisplayName(LeaderboardMode mode)
        {
            return mode switch
            {
                LeaderboardMode.SpeedRun => LocalizationUtilities.GetText(textConfig.DifficultyName, ModeType.Basic.ToString()),
                LeaderboardMode.Endless => LocalizationUtilities.GetText(textConfig.UIContent, "Endless"),
                LeaderboardMode.Tower => LocalizationUtilities.GetText(textConfig.UIContent, "Tower"),
                LeaderboardMode.WeeklyChallenge =>
                    LocalizationUtilities.GetText(textConfig.DifficultyName, ModeType.WeeklyChallenge.ToString())
                    ?? LocalizationUtilities.GetText(textConfig.UIContent, "WeeklyChallenge"),
                LeaderboardMode.WeeklyTower =>
                    LocalizationUtilities.GetText(textConfig.DifficultyName, ModeType.WeeklyChallenge.ToString())
                    + " · " + LocalizationUtilities.GetText(
                        textConfig.DifficultyName, ModeType.Tower.ToString()),
                _ => LocalizationUtilities.GetText(textConfig.UIContent, mode.ToString())
            };
        }

        /// <summary>
        /// 从一个模板克隆按钮：
        /// 1) 克隆体挂上 POBButtonSelector（GetOrAddComponent 保持幂等）。
        /// 2) 强制 LayoutElement.preferredHeight。
        /// </summary>
        private (GameObject go, TextMeshProUGUI tmp) CreateButtonFromTemplate(
            GameObject template, Transform parent, float preferredHeight)
        {
            var go = UnityEngine.Object.Instantiate(template, parent);
            go.SetActive(true);

            go.GetOrAddComponent<POBButtonSelector>();

            // preferredHeight
            var le = go.GetComponent<LayoutElement>();
            if (!le) le = go.AddComponent<LayoutElement>();
            le.preferredHeight = preferredHeight;

            var tmp = go.GetComponentInChildren<TextMeshProUGUI>(true);
            return (go, tmp);
        }

        /// <summary>
        /// Returns false for a stale generation or a destroyed panel. Otherwise it stops the
        /// timeout so the unavailable text cannot overwrite the results.
        /// </summary>
        private bool HandleEntriesArrived(int gen)
        {
            if (gen != _loadGeneration || this == null)
                return false;
            CancelTimeout();
            return true;
        }

        /// <summary>
        /// The title is cleared and the list shows localized NoData, with a built-in fallback
        /// string.
        /// </summary>
        private void ShowNoData()
        {
            if (leaderboardTitle)
                leaderboardTitle.text = string.Empty;
            if (leaderboardInfo)
                leaderboardInfo.text = LocalizationUtilities.GetText(textConfig.UIContent, "NoData") ?? "暂无数据";
        }

        /// <summary>
        /// The timeout path and the unsupported-platform path both use this message, with an
        /// English fallback.
        /// </summary>
        private string GetLeaderboardUnavailableText()
        {
            return LocalizationUtilities.GetText(textConfig.UIContent, "SteamNotConnected") ?? "Steam is not connected";
        }
    }
}
