/*
 * One pooled recipe row: the panel passes resolved text, a lock flag, a craft-now flag and a
 * callback, and a click on the craft button returns the stored recipe id. The lock flag and the
 * craft-now flag are applied separately, so a row can be unlocked yet not craftable. Every UI
 * reference is optional, and unassigned ones are skipped.
 */
using System;
using TMPro;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Data row for one catalog recipe. The panel supplies resolved text and callbacks.
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class ExtractionCraftingRecipeRowInfo : MonoBehaviour
    {
        [SerializeField] private TMP_Text outputText;
        [SerializeField] private TMP_Text ingredientsText;
        [SerializeField] private TMP_Text statusText;
        [SerializeField] private GameObject lockIcon;
        [SerializeField] private Button craftButton;

        private string recipeId;
        private Action<string> onCraftClicked;

        public void Bind(
            string recipeId,
            string outputDisplayText,
            string ingredientsDisplayText,
            string lockedStatusDisplayText,
            bool locked,
            bool canCraftNow,
            Action<string> onCraftClicked)
        {
            this.recipeId = recipeId;
            this.onCraftClicked = onCraftClicked;
            if (outputText)
            {
                outputText.text = outputDisplayText;
            }

            if (ingredientsText)
            {
                ingredientsText.text = ingredientsDisplayText;
            }

            SetLocked(locked, canCraftNow, lockedStatusDisplayText);
        }

        /// <summary>
        /// The button follows only canCraftNow, while the status text and lock icon follow only
        /// locked. An unlocked but unaffordable row therefore has no status text or icon and a
        /// non-interactable button.
        /// </summary>
        private void SetLocked(bool locked, bool canCraftNow, string lockedStatusDisplayText)
        {
            if (craftButton)
            {
                craftButton.interactable = canCraftNow;
            }

            if (statusText)
            {
                statusText.text = locked ? lockedStatusDisplayText : string.Empty;
            }

            if (lockIcon)
            {
                lockIcon.SetActive(locked);
            }
        }

        private void OnEnable()
        {
            if (craftButton)
            {
                // Subscribed on enable and removed on disable, so rows the panel toggles keep a
                // single listener.
                craftButton.onClick.AddListener(HandleClick);
            }
        }

        private void OnDisable()
        {
            if (craftButton)
            {
                craftButton.onClick.RemoveListener(HandleClick);
            }
        }

        private void HandleClick()
        {
            onCraftClicked?.Invoke(recipeId);
        }
    }
}
