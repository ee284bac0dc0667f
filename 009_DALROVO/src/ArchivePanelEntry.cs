using System;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO
{
    /// <summary>
    /// One cell of the archive grid: shows a snapshot's title and state, marks it as selected,
    /// unread or locked, and reports a click with the snapshot it was last bound to.
    /// </summary>
    public sealed class ArchivePanelEntry : MonoBehaviour
    {
        [SerializeField] private Button button;
        [SerializeField] private TMP_Text titleText;
        [SerializeField] private TMP_Text stateText;
        [SerializeField] private GameObject selectedMark;
        [SerializeField] private GameObject unreadMark;
        [SerializeField] private GameObject lockedMark;

        private ArchiveEntrySnapshot snapshot;
        private Action<ArchiveEntrySnapshot> onSelected;

        private void Awake()
        {
            if (button) button.onClick.AddListener(HandleClick);
        }

        private void OnDestroy()
        {
            if (button) button.onClick.RemoveListener(HandleClick);
        }

        public void Bind(ArchiveEntrySnapshot value, bool selected, Action<ArchiveEntrySnapshot> selectedCallback)
        {
            snapshot = value;
            onSelected = selectedCallback;

            if (titleText) titleText.text = value.Title;
            if (stateText) stateText.text = value.StateLabel;
            if (selectedMark) selectedMark.SetActive(selected);
            if (unreadMark) unreadMark.SetActive(value.IsUnlocked && !value.IsRead);
            if (lockedMark) lockedMark.SetActive(!value.IsUnlocked);
        }

        private void HandleClick() => onSelected?.Invoke(snapshot);
    }
}
