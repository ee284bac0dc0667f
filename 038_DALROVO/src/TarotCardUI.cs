/*
 * Drives one tarot card's face-down and face-up look. InitAsBack shows the back. SetCardData
 * stores the card and its orientation, and it must be called before Reveal, whose flip reads them.
 * SetDisabled and SetHighlight only change interactivity and fade the canvas group.
 */
using DG.Tweening;
using TMPro;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;

namespace DALROVO
{
    /// <summary>
    /// 单张塔罗牌的 UI 表现组件。
    /// </summary>
    [MovedFrom(true, null, "POB.Runtime")]
    public class TarotCardUI : MonoBehaviour
    {
        [SerializeField] private Image cardImage;
        [SerializeField] private Image cardBackImage;
        [SerializeField] private TMP_Text cardNameText;
        [SerializeField] private CanvasGroup canvasGroup;
        [SerializeField] private Button selectButton;

        /// <summary>
        /// Set only through SetCardData. Reveal uses the null-conditional operator, so a missing
        /// card gives no sprite instead of throwing.
        /// </summary>
        private TarotCardSO _cardData;
        private bool _isRevealed;
        private bool _isUpright;

        public Button SelectButton { get { return selectButton; } }
        public bool IsRevealed { get { return _isRevealed; } }

        /// <summary>
        /// Resets to face-down at full opacity. Only the revealed flag changes here; the stored
        /// card data stays as it was.
        /// </summary>
        public void InitAsBack()
        {
            _isRevealed = false;
            if (cardBackImage)
            {
                cardBackImage.gameObject.SetActive(true);
            }
            if (cardImage)
            {
                cardImage.gameObject.SetActive(false);
            }
            if (cardNameText)
            {
                cardNameText.text = string.Empty;
            }
            if (canvasGroup)
            {
                canvasGroup.alpha = 1f;
            }
        }

        public void SetCardData(TarotCardSO data, bool isUpright)
        {
            _cardData = data;
            _isUpright = isUpright;
        }

        /// <summary>
        /// The revealed flag is set before the RectTransform check, so it stays true even when no
        /// tween is returned.
        /// </summary>
        public Tween Reveal()
        {
            _isRevealed = true;
            var rect = transform as RectTransform;
            if (rect == null)
            {
                return null;
            }

            // Squashes the width to 0 over 0.2 s, swaps back for face at that midpoint, then
            // restores the width over 0.2 s. This reads as a flip. Every step runs on unscaled
            // time.
            return DOTween.Sequence()
                .Append(rect.DOScaleX(0f, 0.2f).SetEase(Ease.InQuad).SetUpdate(true))
                .AppendCallback(() =>
                {
                    if (cardBackImage)
                    {
                        cardBackImage.gameObject.SetActive(false);
                    }
                    if (cardImage)
                    {
                        cardImage.gameObject.SetActive(true);
                        cardImage.sprite = _cardData?.CardSprite;
                    }
                    // A reversed card is turned 180° about Z, which flips its name text upside
                    // down along with the art.
                    transform.rotation = _isUpright ? Quaternion.identity : Quaternion.Euler(0f, 0f, 180f);

                    if (cardNameText)
                    {
                        string posText = _isUpright ? "正位" : "逆位";
                        cardNameText.text = _cardData?.CardNameCN + "\n【" + posText + "】";
                    }
                })
                .Append(rect.DOScaleX(1f, 0.2f).SetEase(Ease.OutQuad).SetUpdate(true))
                .SetUpdate(true);
        }

        /// <summary>
        /// Fades to 40% and blocks clicks. SetHighlight uses 70% as its dimmed level, so a disabled
        /// card looks dimmer.
        /// </summary>
        public void SetDisabled()
        {
            if (selectButton)
            {
                selectButton.interactable = false;
            }
            if (canvasGroup)
            {
                canvasGroup.DOFade(0.4f, 0.3f).SetUpdate(true);
            }
        }

        public void SetHighlight(bool highlight)
        {
            if (canvasGroup)
            {
                canvasGroup.DOFade(highlight ? 1f : 0.7f, 0.2f).SetUpdate(true);
            }
        }
    }
}
