// Stand-in for the Pixel Crushers common library (PixelCrushers): TextTable, a localized string table of
// fields (rows) by language (columns); language 0 is the default, used where a translation is blank.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace PixelCrushers
{
    [Serializable]
    public class TextTableField
    {
        public string fieldName;
        public Dictionary<int, string> texts = new Dictionary<int, string>();

        public TextTableField(string fieldName) => this.fieldName = fieldName;

        public string GetTextForLanguage(int languageID) =>
            texts.TryGetValue(languageID, out var text) ? text : string.Empty;

        public void SetTextForLanguage(int languageID, string text) => texts[languageID] = text;
    }

    public class TextTable : ScriptableObject
    {
        /// <summary>When a field has no text for a language, the default language's (ID 0) is used.</summary>
        public static bool useDefaultLanguageForBlankTranslations = true;

        /// <summary>Language code → language ID. "Default" (ID 0) always exists.</summary>
        public Dictionary<string, int> languages = new Dictionary<string, int> { { "Default", 0 } };
        /// <summary>Field ID → field, in the table's order.</summary>
        public SortedDictionary<int, TextTableField> fields = new SortedDictionary<int, TextTableField>();

        public int AddLanguage(string language)
        {
            if (!languages.TryGetValue(language, out int id))
                languages[language] = id = languages.Values.Max() + 1;
            return id;
        }

        public int GetLanguageID(string language) =>
            !string.IsNullOrEmpty(language) && languages.TryGetValue(language, out int id) ? id : 0;

        public string GetFieldName(int fieldID) => fields.TryGetValue(fieldID, out var field) ? field.fieldName : string.Empty;

        public TextTableField GetField(string fieldName) =>
            fields.Values.FirstOrDefault(f => string.Equals(f.fieldName, fieldName, StringComparison.Ordinal));

        public int AddField(string fieldName)
        {
            var pair = fields.FirstOrDefault(p => p.Value.fieldName == fieldName);
            if (pair.Value != null) return pair.Key;
            int id = fields.Count == 0 ? 1 : fields.Keys.Max() + 1;
            fields[id] = new TextTableField(fieldName);
            return id;
        }

        public void SetFieldTextForLanguage(string fieldName, string language, string text) =>
            fields[AddField(fieldName)].SetTextForLanguage(AddLanguage(language), text);

        /// <summary>
        /// The field's text in the language; a blank translation falls back to the default language, and
        /// a field that doesn't exist gives back its name.
        /// </summary>
        public string GetFieldTextForLanguage(string fieldName, string language)
        {
            var field = GetField(fieldName);
            if (field == null) return fieldName;
            string text = field.GetTextForLanguage(GetLanguageID(language));
            return string.IsNullOrEmpty(text) && useDefaultLanguageForBlankTranslations ? field.GetTextForLanguage(0) : text;
        }
    }
}
