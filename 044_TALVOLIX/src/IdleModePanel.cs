/*
 * Drives the idle-mode screen. OnEnter puts the idle controller into idle mode, fills the theme
 * dropdown and records a reward baseline. After that, Update refreshes the clock, session time and
 * reward text about once a second from IdleFormula's static state. Button, dropdown, cancel-key
 * and wallpaper-state handlers, plus the hover tooltips, are attached in OnEnable and detached in
 * OnDisable, so the two stay paired. Exit, theme choice and wallpaper toggling are passed on to
 * IdleModeController and WallpaperManager.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DG.Tweening;
using DALROVO;
using DALROVO.POBUtilities;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;
using TALVOLIX.Wallpaper;

namespace TALVOLIX
{
    [MovedFrom(true, null, "POB.Runtime")]
    public class IdleModePanel : BasePanel
    {
        [SerializeField] private Button _wallPaperButton;
        [SerializeField] private Button _exitButton;

        [Header("时间")] [SerializeField] private TMP_Text _systemTimeText;
        [SerializeField] private TMP_Text _elapsedTimeText;

        [Header("收益")] [SerializeField] private TMP_Text _rewardText;

        [Header("主题")] [SerializeField] private TMP_Dropdown _themeDropdown;

        [Header("提示")] [SerializeField] private string _wallpaperTooltipKey = "IdleMode_WallpaperTooltip";
        [SerializeField] private string _exitTooltipKey = "IdleMode_ExitTooltip";

        /// <summary>
        /// Remembers the exact trigger entries added for each button, so UnbindTooltip removes only
        /// those and leaves any other EventTrigger entries in place.
        /// </summary>
        private readonly Dictionary<Button, List<EventTrigger.Entry>> _tooltipEntries =
            new Dictionary<Button, List<EventTrigger.Entry>>();

        private static bool IsWallpaperSupported => true;

        private void OnEnable()
        {
            // Falls back to a dropdown found among the children, inactive ones included, when none
            // is assigned.
            if (!_themeDropdown)
                _themeDropdown = GetComponentInChildren<TMP_Dropdown>(true);
            POBInputManager.OnTryConsumeUICancel += TryConsumeUICancel;
            _wallPaperButton.onClick.AddListener(HandleWallPaperClick);
            _exitButton.onClick.AddListener(HandleExitClick);
            if (_themeDropdown)
                _themeDropdown.onValueChanged.AddListener(HandleThemeChanged);
            BindTooltip(_wallPaperButton, _wallpaperTooltipKey);
            BindTooltip(_exitButton, _exitTooltipKey);
            WallpaperManager.OnAttachedChanged += HandleWallpaperStateChanged;
        }

        private void OnDisable()
        {
            POBInputManager.OnTryConsumeUICancel -= TryConsumeUICancel;
            _wallPaperButton.onClick.RemoveListener(HandleWallPaperClick);
            _exitButton.onClick.RemoveListener(HandleExitClick);
            if (_themeDropdown)
                _themeDropdown.onValueChanged.RemoveListener(HandleThemeChanged);
            UnbindTooltip(_wallPaperButton);
            UnbindTooltip(_exitButton);
            DescriptionText.Hide();
            WallpaperManager.OnAttachedChanged -= HandleWallpaperStateChanged;
        }

        private void HandleWallpaperStateChanged(bool attached)
        {
        }

        private float _lastRefresh;
        private Vector3 _initialScale;
        private static readonly int PunchTweenId = "IdleRewardPunch".GetHashCode();
        private static readonly StringBuilder _sb = new StringBuilder(64);
        private static readonly Vector3 TooltipOffset = new Vector3(0, 80, 0);
        private const float TooltipWidth = 300f;
        private const float TooltipFontSize = 24f;
        /// <summary>
        /// Starts at -1, so a Refresh that runs before OnEnter sets a baseline never plays the
        /// reward punch.
        /// </summary>
        private int _lastGrantedTotal = -1;

        private void Update()
        {
            // Uses unscaled time so refreshes continue even when the time scale is zero. Refresh
            // then runs at most once per second.
            if (Time.unscaledTime - _lastRefresh < 1f)
                return;

            _lastRefresh = Time.unscaledTime;
            Refresh();
        }

        private void Refresh()
        {
            var systemNow = DateTime.Now; // 直接读系统时钟展示系统时间
            var elapsed = IdleFormula.GetSessionElapsed(); // 挂机总时长用注入时钟算差值

            var t = IdleFormula.Profile;

            if (_systemTimeText)
                _systemTimeText.text = systemNow.ToString("HH:mm");

            // Casts TotalHours instead of using Hours, so sessions longer than a day keep
            // counting: 25 h 3 min 4 s shows as 25:03:04.
            if (_elapsedTimeText)
                _elapsedTimeText.text = $"{(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}";

            if (_rewardText && t != null)
            {
                _sb.Clear();
                // With no bound slot the text is just "--", but the punch check below still runs.
                if (!IdleFormula.HasRewardTarget)
                {
                    _rewardText.text = "--";
                }
                else
                {
                    var baseResources = IdleFormula.BaseResourcesSnapshot;
                    var currentResources = IdleFormula.CurrentResourcesSnapshot;

                    // Only resources with a positive per-cycle amount appear. Once a resource has
                    // been granted this session, its line shows the entry-time base amount plus
                    // the granted total in green, for example "1,200 +30". Before that, it shows
                    // the latest snapshot amount.
                    foreach (var kvp in t.BuildRewardsPerCycleDictionary())
                    {
                        if (kvp.Value <= 0)
                            continue;

                        var granted = IdleFormula.GetGranted(kvp.Key);
                        var currentAmount = GetResourceAmount(currentResources, kvp.Key);
                        var baseAmount = GetResourceAmount(baseResources, kvp.Key);

                        // TMP 富文本 <sprite name="..."> 可直接渲染图标
                        if (granted > 0)
                            _sb.Append($"<sprite name={kvp.Key}> {baseAmount:N0} <color=#7CFC00>+{granted:N0}</color>  ");
                        else
                            _sb.Append($"<sprite name={kvp.Key}> {currentAmount:N0}  ");
                    }

                    _rewardText.text = _sb.ToString();
                }

                var totalNow = IdleFormula.GrantedCycles;
                // Punches only when the cycle count has risen since the last refresh and a
                // baseline exists. Killing the tween by id and resetting the scale first keeps
                // overlapping punches from leaving the text larger.
                if (totalNow > _lastGrantedTotal && _lastGrantedTotal >= 0)
                {
                    DOTween.Kill(PunchTweenId);
                    _rewardText.transform.localScale = _initialScale;
                    _rewardText.transform.DOPunchScale(_initialScale * 0.15f, 0.35f, 6, 0.5f)
                        .SetUpdate(true)
                        .SetId(PunchTweenId);
                }

                _lastGrantedTotal = totalNow;
            }
        }

        private static int GetResourceAmount(IReadOnlyDictionary<ResourceType, int> resources, ResourceType type)
        {
            // A null dictionary or a missing resource reads as 0.
            return resources != null && resources.TryGetValue(type, out var amount) ? amount : 0;
        }

        void InitThemeDropdown()
        {
            if (!_themeDropdown) return;
            var idleModeController = MonoSingleton<IdleModeController>.Instance;

            _themeDropdown.ClearOptions();
            // Labels are localized by theme asset name and fall back to the raw name. Null themes
            // show as "--" so option indices still match the controller's theme list.
            _themeDropdown.AddOptions(idleModeController.Themes.Select(t => t != null
                ? LocalizationUtilities.GetText(textConfig.UIContent, t.name) ?? t.name
                : "--").ToList());

            // Setting the value without notify keeps the initial selection from calling
            // SelectTheme through HandleThemeChanged.
            _themeDropdown.SetValueWithoutNotify(idleModeController.ThemeIndex);
        }

        private void HandleThemeChanged(int index)
        {
            var idleModeController = MonoSingleton<IdleModeController>.Instance;
            idleModeController.SelectTheme(index);
        }

        /// <summary>
        /// 拦截 UI 取消键：ESC 优先关闭主题 Dropdown 的下拉弹窗，而非退出挂机模式。
        /// 约定：POBInputManager.OnTryConsumeUICancel 中，返回 true 表示已消费，
        /// 避免 ESC 同时关闭弹窗又退出挂机。
        /// </summary>
        private bool TryConsumeUICancel()
        {
            // Returning false leaves the cancel press to other handlers, which happens whenever
            // the dropdown list is closed or the panel is inactive.
            if (!isActiveAndEnabled || !_themeDropdown || !_themeDropdown.IsExpanded)
                return false;

            _themeDropdown.Hide();
            EventSystem.current?.SetSelectedGameObject(_themeDropdown.gameObject); // 焦点还回主题控件

            return true;
        }

        public override void OnEnter()
        {
            base.OnEnter();
            CanPlayerClose = false;
            if (_wallPaperButton)
                _wallPaperButton.gameObject.SetActive(IsWallpaperSupported);

            MonoSingleton<IdleModeController>.Instance.Enter(false);

            InitThemeDropdown();
            // The resting scale is captured here, before any punch, and each later punch first
            // resets to it.
            if (_rewardText)
                _initialScale = _rewardText.transform.localScale;
            // Setting the baseline here, before Refresh, keeps cycles granted earlier from
            // counting as new ones.
            _lastGrantedTotal = IdleFormula.GrantedCycles; // 让已经历的 tick 作为基线，不激发首次进入时的"回跳"

            Refresh();
        }

        private void HandleWallPaperClick()
        {
            // The button toggles. When attached it detaches and returns; otherwise a failed Attach
            // is logged and shown as a localized alert.
            if (WallpaperManager.IsAttached)
            {
                WallpaperManager.Detach();
                return;
            }

            if (!WallpaperManager.Attach())
            {
                Debug.LogError("[IdleModePanel] 进入壁纸模式失败!");
                LocalizationUtilities.ShowAlertFromUITable("IdleMode_WallpaperAttachFailed");
            }
        }

        private void HandleExitClick()
        {
            var wallpaperAttached = WallpaperManager.IsAttached;

            Debug.Log(
                $"[IdleModePanel] Exit button clicked state={MonoSingleton<IdleModeController>.Instance.State} wallpaperAttached={wallpaperAttached}");

            MonoSingleton<IdleModeController>.Instance.Exit();
        }

        /// <summary>
        /// 绑定按钮说明文案（鼠标悬浮时显示）。
        /// 使用独立的 PointerEnter/PointerExit 事件。
        /// </summary>
        private void BindTooltip(Button button, string locKey)
        {
            // Reuses an existing EventTrigger or adds one. Each bind adds one enter entry and one
            // exit entry.
            var trigger = button.gameObject.GetComponent<EventTrigger>();
            if (!trigger)
                trigger = button.gameObject.AddComponent<EventTrigger>();

            var enter = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
            enter.callback.AddListener(_ =>
            {
                // The text is looked up on every hover and falls back to the key itself when no
                // localization is found.
                var text = LocalizationUtilities.GetText(textConfig.UIContent, locKey) ?? locKey;
                DescriptionText.Show(button.GetComponent<RectTransform>(), text, TooltipOffset,
                    TooltipWidth, TooltipFontSize);
            });

            var exit = new EventTrigger.Entry { eventID = EventTriggerType.PointerExit };
            exit.callback.AddListener(_ => DescriptionText.Hide());

            trigger.triggers.Add(enter);
            trigger.triggers.Add(exit);
            _tooltipEntries[button] = new List<EventTrigger.Entry> { enter, exit };
        }

        private void UnbindTooltip(Button button)
        {
            var trigger = button.gameObject.GetComponent<EventTrigger>();
            // Does nothing when the button has no trigger or was never bound.
            if (!trigger || !_tooltipEntries.TryGetValue(button, out var entries))
                return;

            foreach (var entry in entries)
                trigger.triggers.Remove(entry);
            _tooltipEntries.Remove(button);
        }
    }
}
