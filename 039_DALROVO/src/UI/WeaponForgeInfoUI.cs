/*
 * A forge button that works in one of two modes. After InitForgeData, a click raises the static
 * OnForgeSelected event with the forge asset. After BindChoice, it shows free text and a click
 * runs the bound callback instead. Each call clears the other mode's data. OnDisable clears both
 * and resets any refresh animation, so the view must be initialised again after being re-enabled.
 * PlayRefreshFeedback briefly shrinks and fades the view, then tweens it back to full scale and
 * alpha.
 */
using System;
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using DALROVO.ItemData;

namespace DALROVO.UI
{
    public class WeaponForgeInfoUI : MonoBehaviour
    {
        public static event System.Action<WeaponForgeDataSO> OnForgeSelected;

        [SerializeField]
        private TMP_Text descriptionText;

        private WeaponForgeDataSO forgeData;
        private Button button;

        [Header("Refresh Feedback")]
        [SerializeField] private float refreshFeedbackDuration = 0.15f;
        [SerializeField] private float refreshStartAlpha = 0.7f;
        [SerializeField] private float refreshStartScale = 0.92f;
        [SerializeField] private Ease refreshFadeEase = Ease.OutQuad;
        [SerializeField] private Ease refreshScaleEase = Ease.OutBack;
        private RectTransform cachedRectTransform;
        private CanvasGroup cachedCanvasGroup;
        private Sequence refreshFeedbackTween;
        private Action choiceSelected;

        private void OnEnable()
        {
            // The listener is added here and removed in OnDisable, so repeated enable/disable
            // cycles never stack click handlers.
            button = GetComponent<Button>();
            if (button)
            {
                button.onClick.AddListener(HandleClick);
            }
        }

        private void OnDisable()
        {
            if (button)
            {
                button.onClick.RemoveListener(HandleClick);
            }

            // Kill(false) stops the tween without jumping to its end, so scale and alpha are reset
            // by hand below.
            refreshFeedbackTween?.Kill(false);
            refreshFeedbackTween = null;
            if (cachedRectTransform)
            {
                cachedRectTransform.localScale = Vector3.one;
            }
            if (cachedCanvasGroup)
            {
                cachedCanvasGroup.alpha = 1f;
            }
            choiceSelected = null;
            forgeData = null;
        }

        private void HandleClick()
        {
            // A bound choice takes priority, and the forge event fires only when no callback is
            // set.
            if (choiceSelected != null)
            {
                choiceSelected();
                return;
            }
            OnForgeSelected?.Invoke(forgeData);
        }

        public void InitForgeData(WeaponForgeDataSO data)
        {
            // A null asset returns early, leaving any earlier forge data or bound choice in place.
            if (!data) return;
            choiceSelected = null;
            forgeData = data;

            if (descriptionText)
            {
                descriptionText.text = data.GetForgeText();
            }
        }

        public void BindChoice(string text, Action onSelected)
        {
            forgeData = null;
            choiceSelected = onSelected;
            if (descriptionText)
            {
                descriptionText.text = text ?? string.Empty;
            }
        }

        public void PlayRefreshFeedback()
        {
            // The cast gives null for a non-UI transform, and the method then does nothing.
            if (cachedRectTransform == null)
            {
                cachedRectTransform = transform as RectTransform;
            }

            if (!cachedRectTransform)
            {
                return;
            }

            CanvasGroup canvasGroup = GetOrAddCanvasGroup();
            refreshFeedbackTween?.Kill(false);
            refreshFeedbackTween = null;
            // With the defaults, the view starts at scale 0.92 and alpha 0.7 and returns to 1 over
            // 0.15 seconds.
            cachedRectTransform.localScale = Vector3.one * refreshStartScale;
            canvasGroup.alpha = refreshStartAlpha;

            refreshFeedbackTween = DOTween.Sequence()
                .Join(canvasGroup.DOFade(1f, refreshFeedbackDuration).SetEase(refreshFadeEase))
                .Join(cachedRectTransform.DOScale(1f, refreshFeedbackDuration).SetEase(refreshScaleEase))
                .OnComplete(() => refreshFeedbackTween = null)
                .SetUpdate(true);
        }

        /// <summary>
        /// The fade needs a CanvasGroup, so one is added when the object has none. It is then
        /// cached for reuse and for the reset in OnDisable.
        /// </summary>
        private CanvasGroup GetOrAddCanvasGroup()
        {
            if (cachedCanvasGroup)
            {
                return cachedCanvasGroup;
            }

            cachedCanvasGroup = GetComponent<CanvasGroup>();
            if (!cachedCanvasGroup)
            {
                cachedCanvasGroup = gameObject.AddComponent<CanvasGroup>();
            }
            return cachedCanvasGroup;
        }
    }
}
