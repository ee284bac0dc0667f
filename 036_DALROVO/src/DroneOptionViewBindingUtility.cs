/*
 * Shared helpers for option views. The AutoWire methods fill only references that are still empty,
 * looking each one up by name among the root's direct children. BindOption then writes display
 * values into whichever of those references exist. Callers run an AutoWire method once, then call
 * BindOption each time the data changes. Any target may be missing; a missing one is skipped
 * rather than causing an error.
 */
using TMPro;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace DALROVO
{
    internal static class DroneOptionViewBindingUtility
    {
        internal static void AutoWireOption(
            Transform root,
            string nameTextName,
            string descriptionTextName,
            string stateTextName,
            string selectedMarkerName,
            string iconName,
            ref Button button,
            ref TextMeshProUGUI nameText,
            ref TextMeshProUGUI descriptionText,
            ref TextMeshProUGUI stateText,
            ref GameObject selectedMarker,
            ref Image icon)
        {
            // The button is taken from the root object itself, not from a child.
            if (!button)
                button = root.GetComponent<Button>();
            if (!nameText)
                nameText = root.Find(nameTextName)?.GetComponent<TextMeshProUGUI>();
            if (!descriptionText)
                descriptionText = root.Find(descriptionTextName)?.GetComponent<TextMeshProUGUI>();
            if (!stateText)
                stateText = root.Find(stateTextName)?.GetComponent<TextMeshProUGUI>();
            if (!selectedMarker)
                selectedMarker = root.Find(selectedMarkerName)?.gameObject;
            if (!icon)
                icon = root.Find(iconName)?.GetComponent<Image>();
        }

        internal static void AutoWireList<TOption>(
            Transform root,
            string titleName,
            string optionTemplateName,
            string optionParentName,
            ref TextMeshProUGUI title,
            ref TOption optionPrefab,
            ref Transform optionParent) where TOption : Component
        {
            if (!title)
                title = root.Find(titleName)?.GetComponent<TextMeshProUGUI>();
            if (!optionPrefab)
                optionPrefab = root.Find(optionTemplateName)?.GetComponent<TOption>();
            if (!optionParent)
                optionParent = root.Find(optionParentName);
        }

        /// <summary>
        /// Returns the given marker only if it is a direct child of root; otherwise it looks the
        /// marker up by name, which gives null if no such child exists.
        /// </summary>
        internal static GameObject ResolveDirectChildMarker(Transform root, GameObject selectedMarker, string selectedMarkerName)
        {
            if (selectedMarker && selectedMarker.transform.parent == root)
                return selectedMarker;
            return root.Find(selectedMarkerName)?.gameObject;
        }

        internal static void BindOption(
            Image icon,
            TextMeshProUGUI nameText,
            TextMeshProUGUI descriptionText,
            TextMeshProUGUI stateText,
            GameObject selectedMarker,
            Button button,
            Sprite sprite,
            string displayName,
            string description,
            string state,
            bool selected,
            bool interactable,
            UnityAction onClick)
        {
            // Unity's bool conversion treats a null or destroyed sprite as no icon.
            bool hasIcon = sprite;
            if (icon)
            {
                // An Image with no sprite would draw a plain rectangle in its colour, so it is
                // hidden instead.
                icon.enabled = hasIcon;
                icon.sprite = hasIcon ? sprite : null;
                icon.preserveAspect = true;
                // Resets any earlier tint so the sprite shows in its own colours.
                icon.color = Color.white;
            }
            if (nameText)
                nameText.text = displayName ?? string.Empty;
            if (descriptionText)
                descriptionText.text = description ?? string.Empty;
            if (stateText)
                stateText.text = state ?? string.Empty;
            if (selectedMarker)
                selectedMarker.SetActive(selected);
            // Without a button, the text and marker are still updated but no click is wired.
            if (!button)
                return;
            button.interactable = interactable;
            // Removes earlier runtime listeners so repeated binds call only the latest callback;
            // persistent inspector listeners are not removed.
            button.onClick.RemoveAllListeners();
            button.onClick.AddListener(onClick);
        }
    }
}
