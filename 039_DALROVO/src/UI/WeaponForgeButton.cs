/*
 * Shows a hover or selection tooltip for one forge entry. Initialize stores the forge data and
 * tints the background, and each pointer or selection event sets one of two flags before calling
 * RefreshTooltip. The tooltip shows while either flag is set and forge data exists. Otherwise it
 * is hidden, but only if this button is the current DescriptionText target.
 */
using DALROVO.ItemData;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace DALROVO.UI
{
    public class WeaponForgeButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
    {
        [SerializeField] Image bg;
        [SerializeField] Image iconImage;
        WeaponForgeDataSO forgeData;
        bool pointerInside;
        bool selected;

        static TextConfig textConfig => POBAssets.TextConfig;

        public void Initialize(WeaponForgeDataSO forge, Sprite slotIcon)
        {
            forgeData = forge;
            // A null forge still refreshes, which hides any tooltip this button owns, but the
            // background and icon keep their previous look.
            if (!forge)
            {
                RefreshTooltip();
                return;
            }

            var rarityColor = textConfig.GetRarityColor(forge.Rarity);
            // An alpha of 0.1 leaves only a faint rarity tint behind the icon.
            rarityColor.a = 0.1f;
            bg.color = rarityColor;

            if (iconImage)
            {
                iconImage.sprite = slotIcon;
                // The icon object is hidden when no sprite is given, through Unity's implicit bool
                // conversion of the Sprite.
                iconImage.gameObject.SetActive(slotIcon);
            }

            RefreshTooltip();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            pointerInside = true;
            RefreshTooltip();
        }

        public void OnPointerExit(PointerEventData eventData)
        {
            pointerInside = false;
            RefreshTooltip();
        }

        public void OnSelect(BaseEventData eventData)
        {
            selected = true;
            RefreshTooltip();
        }

        public void OnDeselect(BaseEventData eventData)
        {
            selected = false;
            RefreshTooltip();
        }

        /// <summary>
        /// Clearing both flags means a re-enabled button does not start with a stale hover or
        /// selection state.
        /// </summary>
        void OnDisable()
        {
            pointerInside = false;
            selected = false;
            DescriptionText.HideIfTarget(transform as RectTransform);
        }

        void RefreshTooltip()
        {
            if ((pointerInside || selected) && forgeData)
            {
                ShowTooltip();
                return;
            }

            DescriptionText.HideIfTarget(transform as RectTransform);
        }

        void ShowTooltip()
        {
            if (!forgeData)
                return;

            DescriptionText.Show(transform as RectTransform, forgeData.GetForgeText(true), 400f, 24f);
        }
    }
}
