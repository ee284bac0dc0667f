/*
 * Static helpers the extraction panels share to localize keys through BasePanel and to write text
 * into TMP labels; each does nothing when the root, child, button or label is missing.
 */
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DALROVO.Extraction
{
    internal static class ExtractionPanelTextUtility
    {
        internal static string Localize(string key)
        {
            return BasePanel.LocalizeUIContent(key);
        }

        internal static void SetChildText(Transform root, string childName, string text)
        {
            var child = root ? root.Find(childName) : null;
            var label = child ? child.GetComponent<TMP_Text>() : null;
            if (label)
            {
                label.text = text;
            }
        }

        internal static void SetButtonText(Button button, string text)
        {
            // includeInactive is true, so the first TMP label is found even on an inactive child.
            var label = button ? button.GetComponentInChildren<TMP_Text>(true) : null;
            if (label)
            {
                label.text = text;
            }
        }
    }
}
