/*
 * Shows one toast handle. Bind fills the message and colours and wires the click, and Refresh,
 * called each frame by the presenter, sets the fade alpha on the CanvasGroup.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace TelnoLio.UI.Toast
{
    /// <summary>
    /// One toast on screen: the message, the indicator colour and a fade; clicking it dismisses it.
    /// </summary>
    public sealed class ToastItemView : MonoBehaviour
    {
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private Image background;
        [SerializeField] private Image indicator;
        [SerializeField] private Image icon;
        [SerializeField] private TMP_Text text;
        [SerializeField] private Button button;

        public ToastHandle Handle { get; private set; }

        public void Configure(CanvasGroup group, Image backgroundImage, Image indicatorImage, Image iconImage, TMP_Text label, Button clickButton)
        {
            canvasGroup = group;
            background = backgroundImage;
            indicator = indicatorImage;
            icon = iconImage;
            text = label;
            button = clickButton;
        }

        public void Bind(ToastHandle handle, Color color)
        {
            Handle = handle;
            // Each referenced component is optional, and a missing one skips its step.
            if (text)
                text.text = handle.Request.Message ?? string.Empty;
            if (indicator)
                indicator.color = color;
            if (icon)
                icon.color = color;
            if (button)
            {
                // Clears earlier listeners so a rebound view has only one. The lambda reads Handle
                // when clicked, so it dismisses whichever handle is bound at that moment.
                button.onClick.RemoveAllListeners();
                button.onClick.AddListener(() => Handle?.Dismiss());
            }
            SetAlpha(1f);
        }

        /// <summary>Fades in over the fade time after showing and out over the last of it.</summary>
        public void Refresh(float fadeDuration, float shownFor)
        {
            if (Handle == null || fadeDuration <= 0f)
            {
                SetAlpha(1f);
                return;
            }
            // Alpha follows the smaller of time shown and time left. With a fade of 0.2, 0.1
            // seconds shown gives 0.5, and 0.05 seconds remaining gives 0.25.
            SetAlpha(Mathf.Clamp01(Mathf.Min(shownFor, Handle.Remaining) / fadeDuration));
        }

        private void SetAlpha(float alpha)
        {
            if (canvasGroup)
                canvasGroup.alpha = alpha;
        }
    }
}
