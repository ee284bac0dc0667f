/*
 * Drives one card cell in the card collection. Bind or UpdateVisuals stores the card and sets its
 * series color, lock/ban icon and rarity-colored name. Selecting the cell shows a refreshable
 * description and subscribes to the input manager's return event. Deselect, disable and destroy
 * each remove that subscription and tooltip. A button click toggles the ban on the card's series,
 * while a right click or return tries to unban it, both through the owning panel or the panel
 * singleton.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Scripting.APIUpdating;
using TMPro;
using DALROVO.POBUtilities;

namespace DALROVO
{
    [MovedFrom(true, "POB.Runtime")]
    public class CardCollectionElement : MonoBehaviour, UnityEngine.EventSystems.ISelectHandler,
        UnityEngine.EventSystems.IDeselectHandler, UnityEngine.EventSystems.IPointerClickHandler
    {
        [SerializeField] private Image cardIcon;
        [SerializeField] private TextMeshProUGUI nameText;
        [SerializeField] private Image seriesImage;
        [SerializeField] private Sprite lockSprite;
        [SerializeField] private Sprite banSprite;

        /// <summary>
        /// Kept so that UpdateVisuals(bool) and BuildDescriptionText can reuse the last unlock
        /// state.
        /// </summary>
        private bool isUnlock;
        private CardDataSO data;
        private Button button;
        private CardCollectionPanel owner;
        /// <summary>
        /// Prevents subscribing HandleReturnClick to OnReturn more than once across repeated
        /// selects.
        /// </summary>
        private bool returnHandlerRegistered;

        private static TextConfig textConfig => POBAssets.TextConfig;
        private PickupConfig pickupConfig => POBAssets.PickupConfig;

        private void Awake()
        {
            button = GetComponentInChildren<Button>();
            if (button)
                button.onClick.AddListener(HandleClick);
        }

        private void OnDestroy()
        {
            DescriptionText.HideIfTarget((RectTransform)transform);
            ClearSelectionState();
            if (button)
                button.onClick.RemoveListener(HandleClick);
        }

        private void OnDisable()
        {
            DescriptionText.HideIfTarget((RectTransform)transform);
            ClearSelectionState();
        }

        public void Bind(CardDataSO newData, bool unlocked, bool banned, CardCollectionPanel panel)
        {
            owner = panel;
            UpdateVisuals(newData, unlocked, banned);
        }

        public void OnSelect(UnityEngine.EventSystems.BaseEventData eventData)
        {
            // Called before the data check, so the touch pointer is reported even for an unbound
            // cell.
            DescriptionText.NotifyTouchPointer((RectTransform)transform, eventData);

            if (!data) return;

            DescriptionText.ShowRefreshable(
                (RectTransform)transform,
                BuildDescriptionText,
                400f,
                24f);

            if (!returnHandlerRegistered)
            {
                POBInputManager.OnReturn += HandleReturnClick;
                returnHandlerRegistered = true;
            }
        }

        public void OnDeselect(UnityEngine.EventSystems.BaseEventData eventData)
        {
            DescriptionText.HideSelection();
            ClearSelectionState();
        }

        private void ClearSelectionState()
        {
            if (!returnHandlerRegistered) return;
            POBInputManager.OnReturn -= HandleReturnClick;
            returnHandlerRegistered = false;
        }

        private void HandleClick()
        {
            // Falls back to the panel singleton when Bind never supplied an owner.
            if (!data) return;
            (owner ? owner : MonoSingleton<CardCollectionPanel>.Instance).BanOrUnban(data.ItemSeries);
        }

        private void HandleReturnClick()
        {
            if (!data) return;
            (owner ? owner : MonoSingleton<CardCollectionPanel>.Instance).TryUnbanSeries(data.ItemSeries);
        }

        public void OnPointerClick(UnityEngine.EventSystems.PointerEventData eventData)
        {
            // Only the right mouse button acts here; left clicks go through the Button listener.
            if (eventData.button == UnityEngine.EventSystems.PointerEventData.InputButton.Right)
            {
                HandleReturnClick();
            }
        }


        // ── 状态刷新（图鉴面板通过 RefreshDynamicState 调用）───

        public void UpdateVisuals(bool banned)
        {
            // On a cell that was never bound, data is null and the overload returns without
            // changing anything.
            UpdateVisuals(data, isUnlock, banned);
        }

        public void UpdateVisuals(CardDataSO newData, bool unlocked, bool banned)
        {
            if (!newData) return;
            data = newData;

            if (seriesImage)
                seriesImage.color = textConfig.GetSeriesColor(data.ItemSeries);

            isUnlock = unlocked;

            if (cardIcon)
            {
                // A ban overrides the lock state. Example: unlocked and not banned gives a null
                // sprite, so alpha 0 hides the icon; locked and not banned shows lockSprite at
                // alpha 1.
                cardIcon.sprite = banned ? banSprite : (unlocked ? null : lockSprite);
                var ic = Color.white;
                ic.a = cardIcon.sprite ? 1 : 0;
                cardIcon.color = ic;
            }

            // If the rarity has no entry, rarityColor keeps its type's default value.
            textConfig.RarityImages.TryGetValue(data.Rarity, out var rarityColor);
            nameText.text = unlocked
                ? StringUtilities.StringColor(LocalizationUtilities.GetText(textConfig.CardName, data.ID), rarityColor)
                : string.Empty;
        }

        private string BuildDescriptionText()
        {
            if (!data) return string.Empty;
            // Locked cards show a placeholder instead of their text.
            if (!isUnlock) return "???";
            return data.GetCardText(1, false, false); // 图鉴不需要 ×1 标记
        }
    }
}
