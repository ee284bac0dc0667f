/*
 * Base behaviour for UI panels. InitAsync hides the panel, prepares a CanvasGroup and a default
 * selection, then runs the subclass hook. The enter, pause, resume and exit callbacks then drive
 * the shared In and Out animations. In fades alpha to 1, grows scaleTransform from defaultScale to
 * targetScale, and restores the remembered selection. Out plays the reverse, deactivates the
 * GameObject once the fade completes, and remembers the current selection if it lies inside this
 * panel. canvasGroup is assigned here only in InitAsync, so InitAsync has to run before any
 * transition uses it.
 */
using System;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using Sirenix.OdinInspector;
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO
{
    public class BasePanel : SerializedMonoBehaviour
    {
        [field: SerializeField] public POBPanelKey PanelKey { get; protected set; }
        [field: SerializeField] public bool CanPlayerClose { get; protected set; } = true;
        public virtual bool CanRegisterPanel => true;
        [field: SerializeField] public PanelBGType PanelBgType { get; protected set; }
        [field: SerializeField] public bool ShowPlayerResourceLayout { get; protected set; }
        [field: SerializeField] public bool KeepTimeRunning { get; protected set; }
        [SerializeField] private bool addPOBButtonToAll;
        [SerializeField] protected GameObject lastSelected;
        [SerializeField] protected Button exitButton;
        /// <summary>
        /// Holds the first POBButtonSelector found under the panel at init. InitSelected falls back
        /// to it when nothing has been selected yet.
        /// </summary>
        GameObject cachedDefaultSelector;
        [SerializeField] RectTransform scaleTransform;
        protected CanvasGroup canvasGroup;
        protected static ButtonUIConfig buttonConfig => POBAssets.ButtonUIConfig;
        protected static UIPanelConfig panelConfig => ConfigInitSingleton<UIPanelConfig>.Current;
        protected static TextConfig textConfig => POBAssets.TextConfig;
        protected static PickupConfig pickupConfig => POBAssets.PickupConfig;
        /// <summary>
        /// The default (1,0,1) collapses the panel vertically, so In grows it from zero height to
        /// targetScale and Out shrinks it back.
        /// </summary>
        [SerializeField] Vector3 defaultScale = new Vector3(1, 0, 1);
        [SerializeField] Vector3 targetScale = new Vector3(1, 1, 1);
        public GameObject LastSelected => lastSelected;
        /// <summary>
        /// Falls back step by step. An empty key gives an empty string, a missing text config
        /// returns the key itself, and a null lookup also returns the key.
        /// </summary>
        public static string LocalizeUIContent(string key)
        {
            if (string.IsNullOrEmpty(key))
                return string.Empty;
            if (textConfig == null || textConfig.UIContent == null)
                return key;
            return DALROVO.POBUtilities.LocalizationUtilities.GetText(textConfig.UIContent, key) ?? key;
        }

        /// <summary>
        /// Each tween's OnKill clears its field, so a non-null value means that tween is still
        /// alive.
        /// </summary>
        Tween fadeTween;
        Tween scaleTween;

        public async UniTask InitAsync()
        {
            // Every panel except Dialogue starts hidden; the Dialogue panel keeps its current
            // active state.
            if (PanelKey != POBPanelKey.Dialogue) gameObject.SetActive(false);
            if (exitButton) exitButton.onClick.AddListener(MonoSingleton<PanelManager>.Instance.PlayerClosePanel);
            canvasGroup = gameObject.GetOrAddComponent<CanvasGroup>();
            // Alpha 0 and a non-interactive group match the state Out leaves behind, so the first
            // In fades in from invisible.
            canvasGroup.alpha = 0;
            SetCanvas(canvasGroup, false);
            // Runs before the selector lookup below, so buttons that only now receive a
            // POBButtonSelector can become the default.
            if (addPOBButtonToAll) AddPOBButtonToAll();
            // 缓存首次非空引用作为当前 Panel 的默认 selector
            cachedDefaultSelector = GetComponentInChildren<POBButtonSelector>()?.gameObject;
            await OnInitAsync();
        }
        protected virtual UniTask OnInitAsync() => UniTask.CompletedTask;
        /// <summary>
        /// Kills both tweens so their callbacks never touch a destroyed panel, and removes every
        /// listener on the exit button.
        /// </summary>
        protected virtual void OnDestroy()
        {
            fadeTween?.Kill();
            fadeTween = null;
            scaleTween?.Kill();
            scaleTween = null;
            if (exitButton) exitButton.onClick.RemoveAllListeners();
        }

        // 主动选中
        protected void SetSelected(GameObject obj)
        {
            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(obj);
            lastSelected = obj;
        }

        public virtual void OnEnter()
        {
            In();
        }

        /// <summary>
        /// Pausing plays the full exit animation. Unpausing only blocks input and clears the
        /// selection; visibility and active state stay as they were until OnResume calls In.
        /// </summary>
        public virtual void OnPause(bool pause)
        {
            if (pause)
            {
                Out();
            }
            else
            {
                SetCanvas(canvasGroup, false);
                RemoveSelected();
            }
        }

        public virtual void OnResume()
        {
            In();
        }

        public virtual void OnExit()
        {
            Out();
        }
        // 进入动画
        protected void In()
        {
            // Input is enabled before the animation starts, so the panel is usable while it fades
            // in.
            SetCanvas(canvasGroup, true);
            gameObject.SetActive(true);
            if (scaleTransform)
            {
                // Resetting to defaultScale restarts the grow from the collapsed size, even if an
                // Out was half done.
                scaleTransform.localScale = defaultScale;
                scaleTween?.Kill();
                // Kills both the stored tween and any other tween on the target, so no older tween
                // keeps animating the same property.
                scaleTransform.DOKill();
                scaleTween = scaleTransform.DOScale(targetScale, buttonConfig.FadeDuration).SetEase(buttonConfig.FadeEase).SetUpdate(true).SetLink(gameObject)
                .OnKill(() => scaleTween = null);
            }
            // 动画
            fadeTween?.Kill();
            // Killing the previous fade stops an unfinished Out from running its OnComplete and
            // deactivating the panel after this In.
            canvasGroup.DOKill();
            // SetUpdate(true) runs on unscaled time, so the fade plays while time is paused.
            // SetLink kills the tween if the GameObject is destroyed.
            fadeTween = canvasGroup.DOFade(1, buttonConfig.FadeDuration).SetEase(buttonConfig.FadeEase).SetUpdate(true).SetLink(gameObject)
            .OnKill(() => fadeTween = null);

            // 选中物体
            InitSelected();
        }
        // 退出动画
        protected void Out()
        {
            if (scaleTransform)
            {
                scaleTween?.Kill();
                scaleTransform.DOKill();
                scaleTween = scaleTransform.DOScale(defaultScale, buttonConfig.FadeDuration).SetEase(buttonConfig.FadeEase).SetUpdate(true).SetLink(gameObject)
                .OnKill(() => scaleTween = null);
            }
            // 动画
            fadeTween?.Kill();
            canvasGroup.DOKill();
            // The GameObject is deactivated only when the fade reaches 0. If an In kills this
            // tween first, the panel stays active.
            fadeTween = canvasGroup.DOFade(0, buttonConfig.FadeDuration).SetEase(buttonConfig.FadeEase).SetUpdate(true).SetLink(gameObject)
            .OnComplete(() =>
            {
                gameObject.SetActive(false);
            })
            .OnKill(() => fadeTween = null);

            // Input is cut at once rather than after the fade, so the fading panel cannot be
            // clicked.
            SetCanvas(canvasGroup, false);
            // 恢复
            RemoveSelected();
        }
        // 恢复上次选中的
        protected void InitSelected()
        {

            // 没有以前选中过的, 使用 cachedDefaultSelector
            if (!lastSelected)
            {
                // Once filled from the default, lastSelected keeps that value until RemoveSelected
                // or SetSelected changes it.
                lastSelected = cachedDefaultSelector;
            }
            // 直接设置可选中
            if (lastSelected) POBButtonSelector.SelectWithoutAudio(lastSelected);
        }
        private void RemoveSelected()
        {
            var currentSelection = POBButtonSelector.LastSelectedGameObject;
            // Only a selection inside this panel is remembered. A selection belonging to another
            // panel leaves lastSelected unchanged.
            if (currentSelection && currentSelection.transform.IsChildOf(transform))
                lastSelected = currentSelection;

            UnityEngine.EventSystems.EventSystem.current.SetSelectedGameObject(null);
        }
        protected void SetCanvas(CanvasGroup group, bool value)
        {
            if (!group) return;
            group.interactable = value;
            group.blocksRaycasts = value;
        }
        protected void OpenCurrentPanel()
        {
            MonoSingleton<PanelManager>.Instance.OpenRegisteredPanel(PanelKey);
        }
        protected void CloseCurrentPanel()
        {
            MonoSingleton<PanelManager>.Instance.ClosePanel(PanelKey);
        }
        /// <summary>
        /// 会自动查找所有Button并添加POBButtonSelector组件
        /// </summary>
        protected void AddPOBButtonToAll()
        {
            // true includes inactive children. Only Selectables that are Button or derive from it
            // get the selector component.
            var children = GetComponentsInChildren<UnityEngine.UI.Selectable>(true);
            foreach (var child in children)
            {
                if (child is UnityEngine.UI.Button)
                {
                    child.GetOrAddComponent<POBButtonSelector>();
                }
            }
        }
        /// <summary>
        /// 移动选中组件
        /// </summary>
        protected void MoveSelect(Transform selector, Transform target, int siblingIndex = 1)
        {
            // Returns without change when selector is null or not a RectTransform.
            if (!(selector is RectTransform rectTransform)) return;
            rectTransform.DOKill();
            rectTransform.SetParent(target, false);
            // Negative indexes are clamped to 0; for example, -3 places the selector first among
            // target's children.
            rectTransform.SetSiblingIndex(Mathf.Max(0, siblingIndex));
            rectTransform.anchoredPosition = Vector2.zero;
            // Starts at zero scale and pops to one over 0.2 s with an OutBack overshoot, on
            // unscaled time.
            rectTransform.localScale = Vector3.zero;
            rectTransform.DOScale(Vector3.one, 0.2f).SetEase(Ease.OutBack).SetUpdate(true);
        }
    }
}
