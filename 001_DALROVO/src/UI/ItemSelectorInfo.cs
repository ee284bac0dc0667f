/*
 * Base behaviour for a selectable item panel: subclasses supply HandleClick and call
 * ApplyRarityVisuals and SetDescription to fill it in. The Button on the same object is wired to
 * HandleClick while enabled. Selecting fades the border mask in, and deselecting plays that fade
 * backwards. Applying a rarity tints the frame pieces and fades the item mask out. Both tweens run
 * on unscaled time and are kept alive for replay until OnDisable kills them.
 */
using DG.Tweening;
using DG.Tweening.Core;
using Sirenix.OdinInspector;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Cysharp.Threading.Tasks;
using DALROVO.CoreSystem;

namespace DALROVO.UI
{
    public abstract class ItemSelectorInfo : MonoBehaviour, ISelectHandler, IDeselectHandler
    {
        [SerializeField] TMP_Text descriptionText;
        [SerializeField] Image border;
        [SerializeField] Image borderShadow;
        [SerializeField] CanvasGroup borderMask;
        [SerializeField] Image bg;
        [UnityEngine.Serialization.FormerlySerializedAs("cardMask")]
        [SerializeField] Image itemMask;
        [SerializeField] MeshRenderer frameRenderer;
        [SerializeField] RectTransform contents;
        [SerializeField] Ease fadeEase;
        [SerializeField] float enableEffectDuration = 1f;

        protected Button button;
        
        Tween borderMaskTween;
        Tween itemMaskTween;
        
        protected static TextConfig textConfig => POBAssets.TextConfig;
        protected static ButtonUIConfig buttonConfig => POBAssets.ButtonUIConfig;

        protected abstract void HandleClick();

        protected virtual void OnEnable()
        {
            // The Button is fetched on every enable. With no Button present, no listener is added
            // and clicks never reach HandleClick.
            button = GetComponent<Button>();
            if (button) button.onClick.AddListener(HandleClick);
        }

        protected virtual void OnDisable()
        {
            if (button) button.onClick.RemoveListener(HandleClick);
            borderMaskTween?.Kill();
            // Nulling the killed tweens makes the next select or rarity apply build fresh ones
            // rather than replay killed tweens.
            borderMaskTween = null;
            itemMaskTween?.Kill();
            itemMaskTween = null;
        }

        public virtual void OnSelect(BaseEventData eventData)
        {
            if (!borderMask) return;

            // The tween is created once and replayed with PlayForward afterwards.
            // SetAutoKill(false) keeps it alive after it completes so OnDeselect can reverse it.
            if (borderMaskTween == null)
                borderMaskTween = DOTweenModuleUI.DOFade(borderMask, 1, buttonConfig.ButtonScaleDuration).SetUpdate(true).SetAutoKill(false);
            else
                borderMaskTween.PlayForward();
        }

        public void OnDeselect(BaseEventData eventData)
        {
            borderMaskTween?.PlayBackwards();
        }

        protected void ApplyRarityVisuals(ItemRarity rarity)
        {
            Color rarityColor = textConfig.RarityImages[rarity];

            if (borderMask) borderMask.alpha = 0f;
            if (border) border.color = rarityColor;
            if (bg) bg.color = rarityColor;
            if (borderShadow) borderShadow.color = rarityColor;
            if (frameRenderer) frameRenderer.material = textConfig.RarityMaterial[rarity];

            StartItemMaskEffect(rarityColor);
        }
        
        protected void SetDescription(string text)
        {
            if (descriptionText) descriptionText.text = text;
        }

        void StartItemMaskEffect(Color rarityColor)
        {
            if (!itemMask) return;

            // Color multiplication scales all four channels, so the mask starts 10% brighter and
            // more opaque than the rarity color before fading to 0.
            itemMask.color = rarityColor * 1.1f;
            if (itemMaskTween == null)
                itemMaskTween = DOTweenModuleUI.DOFade(itemMask, 0f, enableEffectDuration)
                    .SetUpdate(true).SetEase(fadeEase).SetAutoKill(false);
            else
                itemMaskTween.Restart();
        }
    }

}
