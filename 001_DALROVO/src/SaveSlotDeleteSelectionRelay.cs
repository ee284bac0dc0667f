/*
 * Forwards the delete button's Select and Deselect events to the SaveSlotButton that added it and
 * called Init; before Init, owner is null and the events are dropped.
 */
using UnityEngine;
using UnityEngine.EventSystems;

namespace DALROVO
{
    /// <summary>
    /// 独立 EventSystem 中，垃圾桶按钮被直达时把 Select/Deselect 镜像到父 SaveSlotButton。
    /// </summary>
    public sealed class SaveSlotDeleteSelectionRelay : MonoBehaviour, ISelectHandler, IDeselectHandler
    {
        private SaveSlotButton owner;

        public void Init(SaveSlotButton slotButton)
        {
            owner = slotButton;
        }

        public void OnSelect(BaseEventData eventData)
        {
            owner?.HandleDeleteButtonSelected();
        }

        public void OnDeselect(BaseEventData eventData)
        {
            owner?.HandleDeleteButtonDeselected();
        }
    }
}
