/*
 * Drives one selectable affix button. Initialize fills the label, sizes the layout through a
 * hidden copy of the text, tints the background and optional exclusive mark by rarity, and wires
 * clicks to the caller's callback with this button's index. Selecting the button dims the label
 * and shows the reroll price, and deselecting restores it. TrySoftLockFor plays an unscaled
 * DOTween flash, punch and shake on high-grade affixes. While that plays, and until a timed click
 * window ends, the click listener ignores presses, reading the two fields the feedback sets.
 */
using UnityEngine;
using UnityEngine.UI;
using DALROVO.ItemData;
using UnityEngine.Events;
using TMPro;
using UnityEngine.EventSystems;
using DALROVO.POBUtilities;
using DALROVO.CoreSystem;
using DG.Tweening;
namespace DALROVO.UI
{
    public class WeaponAffixesButton : MonoBehaviour, ISelectHandler, IDeselectHandler
    {
        #region 变量
        [SerializeField] private Button button;
        [SerializeField] private TMP_Text buttonText;
        [SerializeField] private TMP_Text layoutText;
        [SerializeField] private TMP_Text reRollText;
        [SerializeField] private Image bg;
        [SerializeField] private RectTransform feedbackRoot;
        [SerializeField] private Image exclusiveMarkImage;

        /// <summary>
        /// Alpha applied to the rarity color for the background; maskAlpha does the same for the
        /// exclusive mark image.
        /// </summary>
        [SerializeField, Range(0f, 1f)] private float bgAlpha = 0.1f;
        [SerializeField, Range(0f, 1f)] private float maskAlpha = 0.1f;
        /// <summary>
        /// When set, FormatAffixText recolors the whole label with textColor instead of keeping the
        /// incoming rich-text color.
        /// </summary>
        [SerializeField] private bool overrideTextColor;
        [SerializeField] private Color textColor = Color.white;
        [Header("Soft Lock Tween")]
        [SerializeField] private float softLockDuration = 0.35f;
        [SerializeField] private float flashDuration = 0.08f;
        [SerializeField, Range(0f, 1f)] private float flashAlpha = 0.55f;
        [SerializeField] private float punchScale = 0.08f;
        [SerializeField] private float shakeStrength = 12f;
        [SerializeField] private int shakeVibrato = 20;
        /// <summary>
        /// Core used to price the reroll in OnSelect; if it is null, the player's core is used
        /// instead.
        /// </summary>
        private Core priceCore;
        /// <summary>
        /// 保存一份slot本身的RarityColor副本用于后续着色
        /// </summary>
        private Color baseBgColor;
        private DG.Tweening.Sequence softLockSequence;
        /// <summary>
        /// Both fields are read by the click listener: a click is dropped while the feedback runs
        /// or before clickBlockUntilUnscaledTime.
        /// </summary>
        private bool isSoftLockFeedbackPlaying;
        private float clickBlockUntilUnscaledTime;

        private static SelectorConfig selectorConfig => POBAssets.SelectorConfig;
        private static TextConfig textConfig => POBAssets.TextConfig;
        #endregion
        #region 方法
        /// <summary>
        /// Can be called again on the same button; clearing the listeners first keeps exactly one
        /// click handler, which captures newIndex for onClickAction.
        /// </summary>
        public void Initialize(int newIndex, string text, ItemRarity rarity, Core core, UnityAction<int, TMP_Text> onClickAction, bool shouldShowAffixMark = false)
        {
            priceCore = core;
            reRollText.text = string.Empty;
            string displayText = FormatAffixText(text);
            buttonText.text = displayText;
            if (layoutText && layoutText != buttonText)
            {
                // 占位层撑开按钮的水平layout宽度，但自身隐藏。
                layoutText.text = displayText;
                var layoutColor = layoutText.color;
                layoutColor.a = 0f;
                layoutText.color = layoutColor;
            }
            // Forces the label back to full alpha, because OnSelect may have left it at 0.07.
            var currentColor = buttonText.color;
            currentColor.a = 1f;
            buttonText.color = currentColor;

            // 移除按钮点击事件
            button.onClick.RemoveAllListeners();

            // Clicks pass only when no soft-lock feedback is running and the unscaled block time
            // has passed.
            button.onClick.AddListener(() =>
            {
                if (isSoftLockFeedbackPlaying || Time.unscaledTime < clickBlockUntilUnscaledTime)
                {
                    return;
                }
                onClickAction(newIndex, buttonText);
            });
            // The background color is kept in baseBgColor as a copy with bgAlpha applied.
            baseBgColor = textConfig.GetRarityColor(rarity);
            baseBgColor.a = bgAlpha;
            bg.color = baseBgColor;
            ApplyAffixMark(shouldShowAffixMark, rarity);
        }

        private string FormatAffixText(string text)
        {
            if (!overrideTextColor)
            {
                return text;
            }

            if (string.IsNullOrEmpty(text))
            {
                return text;
            }

            return ReplaceOuterColorTag(text, textColor);
        }

        /// <summary>
        /// Only the outermost tag is swapped: with white, "&lt;color=#FF0000&gt;Fire&lt;/color&gt;"
        /// has '&gt;' at index 14, the inner text is "Fire", and the result is
        /// "&lt;color=#FFFFFFFF&gt;Fire&lt;/color&gt;". Text without an outer color tag is wrapped
        /// by StringUtilities.StringColor instead.
        /// </summary>
        private static string ReplaceOuterColorTag(string text, Color color)
        {
            int tagEnd = text.IndexOf('>');
            bool hasOuterColorTag = text.StartsWith("<color", System.StringComparison.OrdinalIgnoreCase) && tagEnd >= 0 && text.EndsWith("</color>", System.StringComparison.OrdinalIgnoreCase);
            if (!hasOuterColorTag)
            {
                return StringUtilities.StringColor(text, color);
            }

            string colorHex = ColorUtility.ToHtmlStringRGBA(color);
            string innerText = text.Substring(tagEnd + 1, text.Length - tagEnd - 1 - "</color>".Length);
            return $"<color=#{colorHex}>{innerText}</color>";
        }

        /// <summary>
        /// Does nothing when no mark image is assigned; a hidden mark keeps its previous color.
        /// </summary>
        private void ApplyAffixMark(bool shouldShowAffixMark, ItemRarity rarity)
        {
            if (!exclusiveMarkImage)
            {
                return;
            }

            exclusiveMarkImage.gameObject.SetActive(shouldShowAffixMark);
            if (!shouldShowAffixMark)
            {
                return;
            }

            var markColor = textConfig.GetRarityColor(rarity);
            markColor.a = maskAlpha;
            exclusiveMarkImage.color = markColor;
        }

        /// <summary>
        /// The target is the first of feedbackRoot, bg's RectTransform parent, bg itself, or this
        /// object. If none is found, onComplete runs at once and nothing plays.
        /// </summary>
        private void PlaySoftLockFeedback(System.Action onComplete = null)
        {
            // Killing the previous sequence runs its OnKill, which puts scale and position back
            // before new originals are captured below.
            softLockSequence?.Kill();

            RectTransform rect;
            if (feedbackRoot)
            {
                rect = feedbackRoot;
            }
            else if (bg && bg.transform.parent is RectTransform parentRect)
            {
                rect = parentRect;
            }
            else if (bg)
            {
                rect = bg.rectTransform;
            }
            else
            {
                rect = transform as RectTransform;
            }
            if (!rect)
            {
                onComplete?.Invoke();
                return;
            }

            rect.DOKill();
            ForceRebuildParentLayout(rect);
            Vector3 originalScale = rect.localScale;
            Vector2 originalAnchoredPos = rect.anchoredPosition;

            // The flash lasts the shorter of the two durations after the 0.1 s delay; with the
            // defaults 0.08 and 0.35 it runs from 0.1 s to 0.18 s.
            float clickWindow = Mathf.Min(flashDuration, softLockDuration);
            var restoreBgColor = bg.color;
            bool restoreBgColorCaptured = false;
            isSoftLockFeedbackPlaying = true;
            // With the default softLockDuration of 0.35, clicks are blocked for 0.45 s of unscaled
            // time.
            clickBlockUntilUnscaledTime = Time.unscaledTime + 0.1f + softLockDuration;

            // SetUpdate(true) runs the sequence on unscaled time, so it still plays when timeScale
            // is 0. The Joins attach the punch and shake to the softLockDuration interval, so they
            // start at 0.1 s with it.
            softLockSequence = DG.Tweening.DOTween.Sequence()
                .SetUpdate(true)
                .AppendInterval(0.1f)
                .AppendCallback(() =>
                {
                    // The color is captured when the flash fires, not at the start, so a change
                    // during the 0.1 s delay becomes the restore color.
                    if (!restoreBgColorCaptured)
                    {
                        restoreBgColor = bg.color;
                        restoreBgColorCaptured = true;
                    }

                    var flashColor = restoreBgColor;
                    // The flash raises alpha to at least flashAlpha and never lowers a brighter
                    // background.
                    flashColor.a = Mathf.Clamp01(Mathf.Max(restoreBgColor.a, flashAlpha));
                    bg.color = flashColor;
                })
                .AppendInterval(softLockDuration)
                .Join(rect.DOPunchScale(new Vector3(punchScale, punchScale, 0f), softLockDuration, vibrato: 10, elasticity: 0.9f))
                .Join(rect.DOShakeAnchorPos(softLockDuration, shakeStrength, shakeVibrato, fadeOut: true))
                .InsertCallback(0.1f + clickWindow, () =>
                {
                    if (restoreBgColorCaptured)
                    {
                        bg.color = restoreBgColor;
                    }
                })
                .OnKill(() =>
                {
                    isSoftLockFeedbackPlaying = false;
                    if (restoreBgColorCaptured)
                    {
                        bg.color = restoreBgColor;
                    }
                    rect.localScale = originalScale;
                    rect.anchoredPosition = originalAnchoredPos;
                    ForceRebuildParentLayout(rect);
                })
                .OnComplete(() =>
                {
                    isSoftLockFeedbackPlaying = false;
                    if (restoreBgColorCaptured)
                    {
                        bg.color = restoreBgColor;
                    }
                    rect.localScale = originalScale;
                    rect.anchoredPosition = originalAnchoredPos;
                    ForceRebuildParentLayout(rect);
                    onComplete?.Invoke();
                });
        }

        /// <summary>
        /// Rebuilds the parent's layout at once. It runs before the originals are captured and
        /// again after they are restored, so the layout group re-lays siblings around the settled
        /// rect.
        /// </summary>
        private static void ForceRebuildParentLayout(RectTransform rect)
        {
            if (!rect)
            {
                return;
            }

            var parentRect = rect.parent as RectTransform;
            if (!parentRect)
            {
                return;
            }

            Canvas.ForceUpdateCanvases();
            UnityEngine.UI.LayoutRebuilder.ForceRebuildLayoutImmediate(parentRect);
        }

        public void TrySoftLockFor(AffixesDataSO affix, ItemRarity highGradeRarity, System.Action onComplete = null)
        {
            if (!ShouldHighlightAffix(affix, highGradeRarity))
            {
                return;
            }

            PlaySoftLockFeedback(onComplete);
        }

        /// <summary>
        /// A null affix is never highlighted. Otherwise an Exclusive affix, or any affix whose
        /// rarity is at or above highGradeRarity, is highlighted.
        /// </summary>
        public static bool ShouldHighlightAffix(AffixesDataSO affix, ItemRarity highGradeRarity)
        {
            if (!affix)
            {
                return false;
            }

            return affix.AffixesType == AffixesType.Exclusive || affix.Rarity >= highGradeRarity;
        }

        /// <summary>
        /// Dims the label to 0.07 alpha so the reroll price shown in reRollText stands out. With no
        /// core available, the price text stays empty.
        /// </summary>
        public void OnSelect(BaseEventData eventData)
        {
            var tmpcolor = buttonText.color;
            tmpcolor.a = 0.07f;
            buttonText.color = tmpcolor;
            var core = priceCore ?? (PersistentSingleton<Player>.Instance ? PersistentSingleton<Player>.Instance.Core : null);
            if (core == null)
            {
                return;
            }
            reRollText.text = StringUtilities.StringColor($"{StringUtilities.ResourceString(ConfigInitSingleton<WeaponConfig>.Current.FinalReAffixesPrice(core))} {LocalizationUtilities.GetText(textConfig.UIContent, "ReRollAffixes")}", textConfig.CurrentColor);
        }

        /// <summary>
        /// Undoes OnSelect: full label alpha and an empty price line.
        /// </summary>
        public void OnDeselect(BaseEventData eventData)
        {
            var tmpcolor = buttonText.color;
            tmpcolor.a = 1f;
            buttonText.color = tmpcolor;
            reRollText.text = string.Empty;
        }
        #endregion
    }
}
