/*
 * Drives one weapon tile in the weapon gallery. BindStatic attaches a catalog entry and icon, and
 * RefreshRuntime applies the collected and banned state through a rarity tint and a mask overlay.
 * While the tile is selected, it shows a refreshable description and listens to the global return
 * input to unban its weapon. Clicks go to the weapon panel's singleton to toggle the ban.
 * Selection subscriptions are dropped on deselect, disable and destroy, so the static event never
 * keeps a dead tile.
 */
using Cysharp.Threading.Tasks;
using DALROVO.POBUtilities;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.EventSystems;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;

namespace DALROVO
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class WeaponCollectionElement : MonoBehaviour, ISelectHandler, IDeselectHandler
    {
        [SerializeField]
        private Image weaponIcon;

        [SerializeField]
        private Image rarityImage;
        /// <summary>
        /// The bound rarity colour is cached so UpdateColor can restore it after a lock or ban tint
        /// has replaced it.
        /// </summary>
        private Color rarityColor = Color.white;

        [SerializeField]
        private Image maskImage;

        [SerializeField]
        private Sprite unlockSprite;

        [SerializeField]
        private Sprite banSprite;

        [SerializeField]
        private Image clearedBadge;

        private bool isCollected;
        private WeaponCatalogEntry entry;
        private Sprite loadedIcon;
        private Button button;
        /// <summary>
        /// Prevents a second subscription to the static return event when the tile is selected
        /// again without being deselected in between.
        /// </summary>
        private bool returnHandlerRegistered;

        private static TextConfig textConfig => POBAssets.TextConfig;

        public bool HasLoadedIcon => loadedIcon != null;

        private void Start()
        {
            // The Button may sit on this object or on a child, since GetComponentInChildren also
            // checks the object itself.
            button = GetComponentInChildren<Button>();
            button.onClick.AddListener(HandleClick);
        }

        private void OnDestroy()
        {
            DescriptionText.HideIfTarget((RectTransform)transform);
            ClearSelectionState();
            button?.onClick.RemoveListener(HandleClick);
        }

        private void OnDisable()
        {
            DescriptionText.HideIfTarget((RectTransform)transform);
            ClearSelectionState();
        }

        public void BindStatic(WeaponCatalogEntry newEntry, Sprite icon)
        {
            entry = newEntry;
            loadedIcon = icon;
            weaponIcon.sprite = loadedIcon;
            // A rarity missing from the table falls back to white.
            rarityColor = textConfig.RarityImages.TryGetValue(entry.Rarity, out Color color) ? color : Color.white;
            rarityImage.color = rarityColor;
            maskImage.color = textConfig.IconUnlockColor;
        }

        public bool IsBoundTo(string weaponId)
        {
            return entry != null && entry.ID == weaponId;
        }

        public void SetIcon(string weaponId, Sprite icon)
        {
            // Ignores the icon if the tile has since been bound to a different weapon ID, so a
            // late-arriving icon cannot overwrite the current weapon's icon.
            if (!IsBoundTo(weaponId) || !weaponIcon || !icon)
            {
                return;
            }

            loadedIcon = icon;
            weaponIcon.sprite = loadedIcon;
        }

        public void UpdateElement(bool banned)
        {
            // Reuses the last stored collected flag, which is false until RefreshRuntime or
            // UpdateColor has run.
            RefreshRuntime(isCollected, banned);
        }

        public void RefreshRuntime(bool collected, bool banned)
        {
            if (entry == null)
            {
                return;
            }

            UpdateColor(banned, collected);
            if (clearedBadge)
            {
                clearedBadge.gameObject.SetActive(DifficultyPanel.IsWeaponSeriesCleared(entry.WeaponSeries));
            }
        }

        private void UpdateColor(bool isBanned, bool collected)
        {
            isCollected = collected;
            // Resulting states: not collected shows the mask with unlockSprite and the lock
            // colour; collected and banned shows the mask with banSprite and the rarity colour at
            // alpha 0.1; collected and not banned hides the mask and uses the full rarity colour.
            rarityImage.color = rarityColor;
            maskImage.enabled = isBanned || !collected;

            if (!collected)
            {
                rarityImage.color = textConfig.IconLockColor;
            }
            else if (isBanned)
            {
                Color color = rarityImage.color;
                color.a = 0.1f;
                rarityImage.color = color;
            }

            if (!collected)
            {
                maskImage.sprite = unlockSprite;
                return;
            }

            if (isBanned)
            {
                maskImage.sprite = banSprite;
            }
        }

        public void OnSelect(BaseEventData eventData)
        {
            DescriptionText.NotifyTouchPointer((RectTransform)transform, eventData);
            DescriptionText.ShowRefreshable((RectTransform)transform, BuildDescriptionText, 400f, 24f);
            if (!returnHandlerRegistered)
            {
                POBInputManager.OnReturn += HandleReturnClick;
                returnHandlerRegistered = true;
            }
        }

        public void OnDeselect(BaseEventData eventData)
        {
            DescriptionText.HideSelection();
            ClearSelectionState();
        }

        private void ClearSelectionState()
        {
            if (!returnHandlerRegistered)
            {
                return;
            }

            POBInputManager.OnReturn -= HandleReturnClick;
            returnHandlerRegistered = false;
        }

        void HandleClick()
        {
            if (!isCollected)
            {
                return;
            }

            // Uncollected tiles ignore clicks and the return input, so only collected weapons can
            // be banned or unbanned.
            WeaponCollectionPanel.Instance.TryBanOrUnbanWeapon(entry);
        }

        private void HandleReturnClick()
        {
            if (!isCollected)
            {
                return;
            }

            WeaponCollectionPanel.Instance.TryUnbanWeapon(entry);
        }

        private string BuildDescriptionText()
        {
            if (entry == null)
            {
                return string.Empty;
            }

            if (!isCollected)
            {
                string desc = LocalizationUtilities.GetText(textConfig.WeaponUnlockInfoTable, entry.ID);
                // A lookup result equal to the weapon ID is treated as no entry, and the generic
                // "DefaultWeapon" unlock hint is used instead.
                if (desc != entry.ID)
                {
                    return desc;
                }

                return LocalizationUtilities.GetText(textConfig.WeaponUnlockInfoTable, "DefaultWeapon");
            }

            return CollectionCatalogDisplayText.GetWeaponInfo(entry, false);
        }
    }
}
