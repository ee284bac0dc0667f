using DALROVO.POBUtilities;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;

namespace DALROVO
{
    /// <summary>
    /// One entry in the chapter list; its clicks go to the owning panel, and keyboard or controller
    /// selection drives the highlight.
    /// </summary>
    [MovedFrom(true, null, "POB.Runtime")]
    public class ChapterElement : MonoBehaviour, ISelectHandler, IDeselectHandler
    {
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private TMP_Text previewText;
        [SerializeField] private TMP_Text dateText;
        [SerializeField] private GameObject unreadIndicator;
        [SerializeField] private Button selectButton;
        [SerializeField] private Image selectionHighlight;

        private DialogueChapter chapterData;
        private MessagePanel panel;

        public DialogueChapter Data => chapterData;

        private void Awake()
        {
            // Registered in Awake and removed in OnDestroy, so the listener is added once for the
            // life of the object.
            if (selectButton) selectButton.onClick.AddListener(OnClick);
        }

        private void OnDestroy()
        {
            if (selectButton) selectButton.onClick.RemoveListener(OnClick);
        }

        /// <summary>
        /// Initialize can be called again to reuse the element for another chapter, and UpdateUI
        /// redraws from the new data.
        /// </summary>
        public void Initialize(MessagePanel panel, DialogueChapter data)
        {
            this.panel = panel;
            this.chapterData = data;
            UpdateUI();
        }

        public void UpdateUI()
        {
            // Before Initialize there is no data, so the old text stays on screen.
            if (chapterData == null) return;
            if (titleText) titleText.text = chapterData.ChapterTitle;
            // A chapter preview cuts at 30 characters and adds "...", so a 45 character message
            // shows its first 30 plus the dots.
            if (previewText) previewText.text = chapterData.GetPreview(30);
            // Month/day and 24-hour time with no year, for example 03/07 14:05.
            if (dateText) dateText.text = chapterData.UnlockTime.ToString("MM/dd HH:mm");
            if (unreadIndicator) unreadIndicator.SetActive(!chapterData.IsRead);
        }

        public void SetSelected(bool selected)
        {
            if (selectionHighlight) selectionHighlight.enabled = selected;
        }

        private void OnClick()
        {
            // An element that was never initialized has no panel, so the click does nothing.
            panel?.OnChapterClicked(this);
        }

        public void OnSelect(UnityEngine.EventSystems.BaseEventData eventData)
        {
            SetSelected(true);
        }

        public void OnDeselect(UnityEngine.EventSystems.BaseEventData eventData)
        {
            SetSelected(false);
        }
    }
}
