/*
 * Displays one map row with summary text, cost or status text, a lock icon and an action button,
 * and reports clicks with the row's map id. Bind fills the row and can be called again to reuse
 * it. The click listener is attached only while the object is enabled.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;

namespace DALROVO.Extraction
{
    [MovedFrom(true, null, "POB.Runtime")]
    public class ExtractionMapRowInfo : MonoBehaviour
    {
        [SerializeField] private TMP_Text mapText;
        [SerializeField] private TMP_Text costStatusText;
        [SerializeField] private GameObject lockIcon;
        [SerializeField] private Button actionButton;
        [SerializeField] private TMP_Text actionButtonLabel;
        private string mapId;
        private Action<string> onActionClicked;

        public void Bind(
            string mapId,
            string mapSummaryDisplayText,
            string costOrStatusDisplayText,
            string actionLabelDisplayText,
            bool locked,
            bool actionInteractable,
            Action<string> onActionClicked)
        {
            this.mapId = mapId;
            this.onActionClicked = onActionClicked;
            // Every serialized reference is optional; Unity's null check skips any that are
            // unassigned.
            if (mapText) mapText.text = mapSummaryDisplayText;
            if (costStatusText) costStatusText.text = costOrStatusDisplayText;
            if (lockIcon) lockIcon.SetActive(locked);
            if (actionButtonLabel) actionButtonLabel.text = actionLabelDisplayText;
            if (actionButton) actionButton.interactable = actionInteractable;
        }

        private void OnEnable()
        {
            // Added on enable and removed on disable, so re-enabling never stacks duplicate
            // listeners.
            if (actionButton) actionButton.onClick.AddListener(HandleClick);
        }

        private void OnDisable()
        {
            if (actionButton) actionButton.onClick.RemoveListener(HandleClick);
        }

        /// <summary>
        /// Passes the id from the last Bind. A click before any Bind, or with a null callback, does
        /// nothing.
        /// </summary>
        private void HandleClick() => onActionClicked?.Invoke(mapId);
    }
}
