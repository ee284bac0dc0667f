/*
 * Drives one save-slot tile. SetInfo switches between the empty and has-save layouts, fills in
 * localized text, and decides from SlotInfo whether the tile may show a delete button. Three flags
 * keep a shown delete button from being hidden by the pointer-exit and delete-button-deselect
 * paths: pointer hover, selection of the tile's selector, and selection of the delete button
 * itself (mirrored in by SaveSlotDeleteSelectionRelay). Init attaches the relay and starts the
 * button hidden, and every SetInfo clears the flags. Localized labels are cached in static fields
 * that all tiles share until ClearLocalizationCache empties them.
 */
using Cysharp.Threading.Tasks;
using DG.Tweening;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using TMPro;

namespace DALROVO
{
    public class SaveSlotButton : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler
    {
        /// <summary>
        /// Alpha for the shown state; the hidden state always uses 0.
        /// </summary>
        private const float VisibleDeleteButtonAlpha = 1f;

        [SerializeField] private Button selectButton;
        [SerializeField] private Button deleteButton;

        [SerializeField] private TMP_Text slotNameText;
        [SerializeField] private TMP_Text progressText;
        [SerializeField] private TMP_Text lastPlayedText;
        [SerializeField] private TMP_Text emptyStateText;
        [SerializeField] private Image backgroundImage;
        [SerializeField] private Image slotIcon;

        [SerializeField] private Image currentSlotImage;

        [SerializeField] private Image deleteButtonImage;
        [SerializeField] private GameObject emptyState;
        [SerializeField] private GameObject hasSaveState;
        [SerializeField] private GameObject currentSlotIndicator;

        [SerializeField] private CanvasGroup deleteButtonCanvasGroup;

        /// <summary>
        /// Shared by every tile, so each label is looked up once; null means it is fetched again on
        /// next use.
        /// </summary>
        private static string _cachedSlotLabel;
        private static string _cachedNewGameText;

        /// <summary>
        /// Every show request is masked by this flag; UpdateStateVisibility sets it from SlotInfo.
        /// </summary>
        private bool _canDelete;
        /// <summary>
        /// These three flags are separate reasons to keep the delete button visible; the hide paths
        /// check them before hiding.
        /// </summary>
        private bool _isPointerInside;
        private bool _isSelected;
        private bool _isDeleteButtonSelected;
        /// <summary>
        /// Filled lazily from this transform on the first pointer exit that needs a hit test.
        /// </summary>
        private RectTransform _slotRect;

        public Button SelectButton => selectButton;
        public Button DeleteButton => deleteButton;
        public int SlotIndex { get; private set; }

        /// <summary>
        /// 语言切换时清除本地化缓存，下次更新自动重新取值
        /// </summary>
        public static void ClearLocalizationCache()
        {
            _cachedSlotLabel = null;
            _cachedNewGameText = null;
        }

        /// <summary>
        /// Called by the panel's BindSlot before any listeners are wired; it clears all flags,
        /// attaches the relay and then forces the delete button hidden and non-interactable.
        /// </summary>
        public void Init(int slotIndex)
        {
            SlotIndex = slotIndex;
            _canDelete = false;
            _isPointerInside = false;
            _isSelected = false;
            _isDeleteButtonSelected = false;
            EnsureDeleteSelectionRelay();
            ResetDeleteButtonState();
        }

        public void OnPointerEnter(PointerEventData eventData)
        {
            _isPointerInside = true;
            if (_canDelete)
            {
                ShowDeleteButton(true);
            }
        }

        /// <summary>
        /// An exit whose screen position still lies inside this tile's own rectangle is ignored,
        /// leaving the hover flag and the button unchanged.
        /// </summary>
        public void OnPointerExit(PointerEventData eventData)
        {
            // A tile that cannot delete has no button to hide, so only the hover flag is cleared.
            if (!_canDelete)
            {
                _isPointerInside = false;
                return;
            }

            if (_slotRect == null)
            {
                _slotRect = transform as RectTransform;
            }

            // A missing rect converts to false, so the exit is treated as a real one.
            bool isInside = _slotRect
                            && RectTransformUtility.RectangleContainsScreenPoint(
                                _slotRect,
                                eventData.position,
                                eventData.enterEventCamera);
            if (isInside)
            {
                return;
            }

            _isPointerInside = false;
            // Selection keeps the button visible: if keyboard or gamepad focus is on the tile or
            // its delete button, the mouse leaving does not hide it.
            if (!_isSelected && !_isDeleteButtonSelected)
            {
                ShowDeleteButton(false);
            }
        }

        /// <summary>
        /// The panel calls this after hiding the other tiles' delete buttons. The flag is recorded
        /// even when the tile cannot delete.
        /// </summary>
        public void HandleSelectorSelected()
        {
            _isSelected = true;
            if (!_canDelete)
            {
                return;
            }

            ShowDeleteButton(true);
        }

        /// <summary>
        /// Deselecting the tile does not hide the button here; hiding comes from pointer exit, from
        /// delete-button deselect, or from the panel.
        /// </summary>
        public void HandleSelectorDeselected()
        {
            _isSelected = false;
        }

        public void HandleDeleteButtonSelected()
        {
            _isDeleteButtonSelected = true;
            if (!_canDelete)
            {
                return;
            }

            ShowDeleteButton(true);
        }

        /// <summary>
        /// Hiding is deferred a frame because during OnDeselect the EventSystem still reports the
        /// old selection; after the yield, focus that moved elsewhere inside this tile keeps the
        /// button shown.
        /// </summary>
        public void HandleDeleteButtonDeselected()
        {
            _isDeleteButtonSelected = false;
            if (!_canDelete)
            {
                return;
            }

            HideDeleteButtonAfterSelectionSettlesAsync().Forget();
        }

        /// <summary>
        /// UpdateStateVisibility must come first: it sets _canDelete and clears the flags before
        /// any text is written.
        /// </summary>
        public void SetInfo(SlotInfo info, bool isCurrent)
        {
            UpdateStateVisibility(info, isCurrent);
            UpdateSlotName(info.SlotIndex);
            if (info.HasSave)
            {
                UpdateSaveInfo(info);
                return;
            }

            UpdateEmptyInfo();
        }

        /// <summary>
        /// Requests are masked by _canDelete, so show=true on a non-deletable tile hides it. Any
        /// DOTween tween on the canvas group is killed so the alpha set here is not overwritten.
        /// Nothing changes unless both the canvas group and the button are assigned.
        /// </summary>
        public void ShowDeleteButton(bool show)
        {
            if (!deleteButtonCanvasGroup || !deleteButton)
            {
                return;
            }

            bool showDeleteButton = show && _canDelete;
            deleteButton.interactable = showDeleteButton;
            if (deleteButton.gameObject.activeSelf != showDeleteButton)
            {
                deleteButton.gameObject.SetActive(showDeleteButton);
            }

            deleteButtonCanvasGroup.DOKill();
            deleteButtonCanvasGroup.alpha = showDeleteButton ? VisibleDeleteButtonAlpha : 0f;
            deleteButtonCanvasGroup.blocksRaycasts = showDeleteButton;
        }

        private void UpdateStateVisibility(SlotInfo info, bool isCurrent)
        {
            // A tile can be deletable without save data when SlotInfo.CanDelete is set.
            _canDelete = info.HasSave || info.CanDelete;
            _isPointerInside = false;
            _isSelected = false;
            _isDeleteButtonSelected = false;
            if (emptyState)
            {
                emptyState.SetActive(!info.HasSave);
            }

            if (hasSaveState)
            {
                hasSaveState.SetActive(info.HasSave);
            }

            if (deleteButton)
            {
                deleteButton.gameObject.SetActive(_canDelete);
            }

            if (currentSlotIndicator)
            {
                currentSlotIndicator.SetActive(isCurrent);
            }

            // SetInfo always ends with the button hidden; it reappears only on a later hover or
            // selection.
            ShowDeleteButton(false);
        }

        /// <summary>
        /// Navigation mode None keeps arrow-key and gamepad navigation from moving onto the delete
        /// button. Looking for an existing relay first stops repeated Init calls from stacking
        /// relays, and Init rebinds it to this tile.
        /// </summary>
        private void EnsureDeleteSelectionRelay()
        {
            if (!deleteButton)
            {
                return;
            }

            var navigation = deleteButton.navigation;
            navigation.mode = Navigation.Mode.None;
            deleteButton.navigation = navigation;

            SaveSlotDeleteSelectionRelay relay = deleteButton.GetComponent<SaveSlotDeleteSelectionRelay>();
            if (!relay)
            {
                relay = deleteButton.gameObject.AddComponent<SaveSlotDeleteSelectionRelay>();
            }

            relay.Init(this);
        }

        /// <summary>
        /// The button is hidden only when the pointer is outside and the current selection lies
        /// outside this tile's hierarchy.
        /// </summary>
        private void RefreshDeleteButtonVisibilityForCurrentSelection()
        {
            if (!_canDelete || _isPointerInside)
            {
                return;
            }

            if (IsCurrentSelectionInsideSlot())
            {
                return;
            }

            ShowDeleteButton(false);
        }

        /// <summary>
        /// UniTask.Yield waits for the next player-loop update so the new selection is in place.
        /// The tile may have been destroyed or deactivated in the meantime, hence the check.
        /// </summary>
        private async UniTaskVoid HideDeleteButtonAfterSelectionSettlesAsync()
        {
            await UniTask.Yield();

            if (!this || !isActiveAndEnabled)
            {
                return;
            }

            RefreshDeleteButtonVisibilityForCurrentSelection();
        }

        /// <summary>
        /// IsChildOf is also true for this transform itself, so selecting the tile root counts as
        /// inside. No EventSystem or no selection gives false.
        /// </summary>
        private bool IsCurrentSelectionInsideSlot()
        {
            GameObject current = EventSystem.current
                ? EventSystem.current.currentSelectedGameObject
                : null;
            return current && current.transform.IsChildOf(transform);
        }

        /// <summary>
        /// For a cached label L and slot 2 the text becomes "L 2".
        /// </summary>
        private void UpdateSlotName(int slotIndex)
        {
            if (!slotNameText) return;
            if (_cachedSlotLabel == null)
            {
                _cachedSlotLabel =
                    POBUtilities.LocalizationUtilities.GetText(POBAssets.TextConfig.UIContent, "SaveSlot");
            }

            slotNameText.text = $"{_cachedSlotLabel} {slotIndex}";
        }
#region ==================== Save Data Updaters ====================
        /// <summary>
        /// The difficulty key is the ToString of HighestDifficulty, looked up on every call. Last
        /// played is shown as year/month/day with 24-hour hours and minutes.
        /// </summary>
        private void UpdateSaveInfo(SlotInfo info)
        {
            if (progressText)
            {
                string difficultyName = POBUtilities.LocalizationUtilities.GetText(
                    POBAssets.TextConfig.DifficultyName,
                    info.HighestDifficulty.ToString());
                progressText.text = BuildProgressText(info, difficultyName);
            }

            if (lastPlayedText)
            {
                lastPlayedText.text = info.LastPlayedTime.ToString("yyyy/MM/dd HH:mm");
            }
        }

        /// <summary>
        /// Both text fields get the same cached string. Last played is cleared so text from an
        /// earlier save does not stay after a refresh.
        /// </summary>
        private void UpdateEmptyInfo()
        {
            if (_cachedNewGameText == null)
            {
                _cachedNewGameText = POBUtilities.LocalizationUtilities.GetText(
                    POBAssets.TextConfig.UIContent, "NewGame");
            }

            if (progressText)
            {
                progressText.text = _cachedNewGameText;
            }

            if (emptyStateText)
            {
                emptyStateText.text = _cachedNewGameText;
            }

            if (lastPlayedText)
            {
                lastPlayedText.text = string.Empty;
            }
        }

        /// <summary>
        /// Values are truncated, not rounded. For example, 3725 s gives 1 h, then 125 s remainder
        /// gives 2 min, so the result is "1h 2m". 59 s gives "&lt;1m", and zero or negative gives
        /// "0m".
        /// </summary>
        internal static string FormatPlayTime(float totalSeconds)
        {
            if (totalSeconds <= 0f)
            {
                return "0m";
            }

            int hours = (int)(totalSeconds / 3600f);
            int minutes = (int)((totalSeconds % 3600f) / 60f);

            if (hours > 0)
            {
                return $"{hours}h {minutes}m";
            }

            return minutes > 0 ? $"{minutes}m" : "<1m";
        }

        /// <summary>
        /// Returns the difficulty name unchanged; info is not read.
        /// </summary>
        internal static string BuildProgressText(SlotInfo info, string difficultyName)
        {
            return difficultyName;
        }

#endregion

        /// <summary>
        /// Each half runs on its own, so a missing canvas group still leaves the button inactive
        /// and non-interactable.
        /// </summary>
        private void ResetDeleteButtonState()
        {
            if (deleteButtonCanvasGroup)
            {
                deleteButtonCanvasGroup.DOKill();
                deleteButtonCanvasGroup.alpha = 0f;
                deleteButtonCanvasGroup.blocksRaycasts = false;
            }

            if (deleteButton)
            {
                deleteButton.interactable = false;
                deleteButton.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// Kills tweens still targeting the canvas group when the tile is destroyed.
        /// </summary>
        private void OnDestroy()
        {
            if (deleteButtonCanvasGroup)
            {
                deleteButtonCanvasGroup.DOKill();
            }
        }
    }
}
