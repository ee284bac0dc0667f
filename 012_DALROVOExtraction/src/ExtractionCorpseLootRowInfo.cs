/*
 * One pooled row of the corpse loot list: Bind sets the label and stores the item instance id and
 * callback, and a button click passes that id back to the panel.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Data row for a corpse loot list entry.
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ExtractionCorpseLootRowInfo : MonoBehaviour
    {
        [SerializeField] private TMP_Text label;
        [SerializeField] private Button button;

        private string itemInstanceId;
        private Action<string> onClicked;

        public void Bind(string itemInstanceId, string displayText, Action<string> onClicked)
        {
            this.itemInstanceId = itemInstanceId;
            this.onClicked = onClicked;
            if (label)
            {
                label.text = displayText;
            }
        }

        private void OnEnable()
        {
            if (button)
            {
                // Added on enable and removed on disable, so rows the pool hides and shows again
                // keep exactly one subscription.
                button.onClick.AddListener(HandleClick);
            }
        }

        private void OnDisable()
        {
            if (button)
            {
                button.onClick.RemoveListener(HandleClick);
            }
        }

        private void HandleClick()
        {
            onClicked?.Invoke(itemInstanceId);
        }
    }
}
