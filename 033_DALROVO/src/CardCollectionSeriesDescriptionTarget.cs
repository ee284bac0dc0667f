/*
 * Shows a series' synergy text in a description popup while the attached UI element is selected,
 * and hides it on deselect. Configure stores the series that the text callback reads whenever the
 * popup is built or refreshed.
 */
using UnityEngine.EventSystems;
using UnityEngine.Scripting.APIUpdating;
using DALROVO.POBUtilities;
using UnityEngine;

namespace DALROVO {
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    internal sealed class CardCollectionSeriesDescriptionTarget : MonoBehaviour, ISelectHandler, IDeselectHandler {
        private ItemSeries series;

        public void Configure(ItemSeries targetSeries) {
            series = targetSeries;
        }

        public void OnSelect(BaseEventData eventData) {
            // Selection does nothing unless this object's transform is a RectTransform.
            if (transform is RectTransform rectTransform) {
                DescriptionText.NotifyTouchPointer(rectTransform, eventData);
                DescriptionText.ShowRefreshable(rectTransform, () =>
                    LocalizationUtilities.GetSynergyText(series, false), 400f, 24f);
            }
        }

        public void OnDeselect(BaseEventData eventData) {
            DescriptionText.HideSelection();
        }
    }
}
