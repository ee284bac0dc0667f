/*
 * Displays one treatment row with condition, cost, a lock icon and a locked status, and reports a
 * click with the treatment id to the callback given in Bind. The button's interactable state
 * depends on canActNow alone, so a row can be unlocked yet still not clickable.
 */
using System;
using DALROVO;
using TMPro;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;

namespace DALROVO.Extraction
{
    [MovedFrom(true, null, "POB.Runtime")]
    public class ExtractionMedicalTreatmentRowInfo : MonoBehaviour
    {
        [SerializeField] private TMP_Text conditionText;
        [SerializeField] private TMP_Text costText;
        [SerializeField] private TMP_Text statusText;
        [SerializeField] private GameObject lockIcon;
        [SerializeField] private Button treatButton;
        private string treatmentId;
        private Action<string> onTreatClicked;

        public void Bind(
            string treatmentId,
            string conditionDisplayText,
            string costDisplayText,
            string lockedStatusDisplayText,
            bool locked,
            bool canActNow,
            Action<string> onTreatClicked)
        {
            this.treatmentId = treatmentId;
            this.onTreatClicked = onTreatClicked;
            if (conditionText) conditionText.text = conditionDisplayText;
            if (costText) costText.text = costDisplayText;
            SetLocked(locked, canActNow, lockedStatusDisplayText);
        }

        /// <summary>
        /// The status text is filled only when the row is locked and cleared otherwise, so a
        /// rebound pooled row never keeps an old message.
        /// </summary>
        private void SetLocked(bool locked, bool canActNow, string lockedStatusDisplayText)
        {
            if (treatButton) treatButton.interactable = canActNow;
            if (statusText) statusText.text = locked ? lockedStatusDisplayText : string.Empty;
            if (lockIcon) lockIcon.SetActive(locked);
        }

        private void OnEnable()
        {
            // Added on enable and removed on disable, so a pooled row that the panel toggles on
            // and off holds a single listener.
            if (treatButton) treatButton.onClick.AddListener(HandleClick);
        }

        private void OnDisable()
        {
            if (treatButton) treatButton.onClick.RemoveListener(HandleClick);
        }

        /// <summary>
        /// Uses the id and callback from the most recent Bind.
        /// </summary>
        private void HandleClick() => onTreatClicked?.Invoke(treatmentId);
    }
}
