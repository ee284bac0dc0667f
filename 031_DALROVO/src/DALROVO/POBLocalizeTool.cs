/*
 * Fills TextMeshPro labels with localized strings, each entry mapping a text component to the key
 * looked up in textTable. Texts are refreshed on enable and whenever SettingPanel.OnLanguageChange
 * fires, and the handler is removed on disable so hidden objects are not updated.
 */
using UnityEngine;
using System.Collections.Generic;
using DALROVO.POBUtilities;
using PixelCrushers;
using Sirenix.OdinInspector;
using TMPro;

namespace DALROVO
{
    public class POBLocalizeTool : SerializedMonoBehaviour
    {
        [SerializeField]
        private TextTable textTable;

        [SerializeField]
        private Dictionary<TextMeshProUGUI, string> localizeTexts = new();

        private void OnEnable()
        {
            UpdateTexts();
            SettingPanel.OnLanguageChange += UpdateTexts;
        }

        private void OnDisable()
        {
            SettingPanel.OnLanguageChange -= UpdateTexts;
        }

        private void UpdateTexts()
        {
            foreach (var pair in localizeTexts)
            {
                pair.Key.text = LocalizationUtilities.GetText(textTable, pair.Value);
            }
        }

        // 将所有文本组件取出，把组件作为Key，对应的对象名作为Value
        private void GetAllTextInChild()
        {
            var texts = GetComponentsInChildren<TextMeshProUGUI>(true);
            foreach (var text in texts)
            {
                // Inactive children are included, and TryAdd leaves existing entries alone, so a
                // hand-edited key is not overwritten by the object name.
                localizeTexts.TryAdd(text, text.name);
            }
        }

        private void ClearAndGetAllTextInChild()
        {
            // Clearing first drops stale or hand-edited entries so every key is rebuilt from the
            // current object names.
            localizeTexts.Clear();

            var texts = GetComponentsInChildren<TextMeshProUGUI>(true);
            foreach (var text in texts)
            {
                localizeTexts.TryAdd(text, text.name);
            }
        }
    }
}
