/*
 * A UI row for one buff in the inventory: it shows the buff's icon and label and, when selected, a
 * description popup with tooltip text built from the same entry, hiding that popup when deselected
 * or disabled.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Scripting.APIUpdating;
using TMPro;
using PixelCrushers.DialogueSystem;
using DALROVO.BuffSystem;
using UnityEngine.EventSystems;

namespace DALROVO
{
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public class InventoryBuffElement : MonoBehaviour, ISelectHandler, IDeselectHandler
    {
        [SerializeField] private Image image;
        [SerializeField] private TextMeshProUGUI buffText;
        [SerializeField] private Button button;
        private string text;

        public void Init(BuffDisplayEntry entry)
        {
            image.sprite = entry.BuffData.BuffIcon;
            buffText.text = BuffDisplayPresenter.FormatLabel(entry);
            text = BuffDisplayPresenter.BuildTooltipText(entry);
        }

        /// <summary>
        /// For snapshot data, the presenter decides whether an entry can be built; on false the
        /// row's UI is left unchanged and the caller learns why it got nothing.
        /// </summary>
        public bool InitReadOnly(BuffData buffData, int stacks)
        {
            if (!BuffDisplayPresenter.TryCreateSnapshotEntry(buffData, stacks, out BuffDisplayEntry entry))
                return false;

            Init(entry);
            return true;
        }

        public void OnSelect(BaseEventData eventData)
        {
            // The touch pointer is reported before Show so the popup can be placed for the
            // selecting input.
            DescriptionText.NotifyTouchPointer((RectTransform)transform, eventData);
            DescriptionText.Show((RectTransform)transform, text, 400, 24f);
        }

        public void OnDeselect(BaseEventData eventData)
        {
            DescriptionText.HideSelection();
        }

        private void OnDisable()
        {
            // Hides the popup only when it belongs to this row, so a row being disabled does not
            // close another row's description.
            DescriptionText.HideIfTarget((RectTransform)transform);
        }
    }
}
