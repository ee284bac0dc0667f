using System;
using System.Collections.Generic;
using Sirenix.OdinInspector;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;

namespace DALROVO
{
    /// <summary>
    /// Serialized as one row in the config asset's language list.
    /// </summary>
    [Serializable]
    public struct UIFontLocaleEntry
    {
        /// <summary>
        /// A Dialogue System language code such as zh-Hans or pt-BR.
        /// </summary>
        [field: SerializeField]
        public string Language { get; private set; }

        [field: SerializeField]
        public AssetReferenceT<TMP_FontAsset> FontReference { get; private set; }

        public UIFontLocaleEntry(string language, AssetReferenceT<TMP_FontAsset> fontReference)
        {
            Language = language;
            FontReference = fontReference;
        }
    }

    /// <summary>
    /// One Addressables-backed TMP font per locale. Only texts whose font names are routed are
    /// changed; every other text keeps its existing UI typography.
    /// </summary>
    [CreateAssetMenu(menuName = "POB/ConfigData/UI Font Locale Config", fileName = nameof(UIFontLocaleConfig))]
    public class UIFontLocaleConfig : ScriptableObject
    {
        [SerializeField] AssetReferenceT<TMP_FontAsset> defaultFontReference;
        [SerializeField] UIFontLocaleEntry[] languageFonts = Array.Empty<UIFontLocaleEntry>();
        [SerializeField] AssetReferenceT<TMP_FontAsset> languageNameFontReference;
        [SerializeField] string[] routedFontNames = Array.Empty<string>();
        [SerializeField] string[] skippedFontNames = Array.Empty<string>();
        [SerializeField] string[] skippedMaterialNames = Array.Empty<string>();

        /// <summary>
        /// Used when no configured language matches.
        /// </summary>
        public AssetReferenceT<TMP_FontAsset> DefaultFontReference => defaultFontReference;

        /// <summary>
        /// Used only for language-name labels.
        /// </summary>
        public AssetReferenceT<TMP_FontAsset> LanguageNameFontReference => languageNameFontReference;

        public IReadOnlyList<UIFontLocaleEntry> LanguageFonts => languageFonts;

        /// <summary>
        /// Font names whose texts are switched to the language font.
        /// </summary>
        public IReadOnlyList<string> RoutedFontNames => routedFontNames;

        /// <summary>
        /// Font names that are never switched.
        /// </summary>
        public IReadOnlyList<string> SkippedFontNames => skippedFontNames;

        /// <summary>
        /// Material names that are never replaced.
        /// </summary>
        public IReadOnlyList<string> SkippedMaterialNames => skippedMaterialNames;

        /// <summary>
        /// Finds by exact configured language. If the requested tag has no match, attempts a simple
        /// same-base-language fallback (for example en-GB -> en-US where only en-US is configured).
        /// </summary>
        public AssetReferenceT<TMP_FontAsset> GetFontReferenceForLanguage(string language)
        {
            if (!string.IsNullOrEmpty(language))
            {
                // First pass: exact tag, case-insensitive, skipping rows without a valid font.
                foreach (var entry in languageFonts)
                    if (IsValid(entry.FontReference) && string.Equals(entry.Language, language, StringComparison.OrdinalIgnoreCase))
                        return entry.FontReference;

                var separator = language.IndexOf('-', StringComparison.Ordinal);
                // A separator at index 0 or missing means there is no base language, so only the
                // default applies.
                if (separator > 0)
                {
                    var baseLanguage = language.Substring(0, separator);
                    // The first listed entry with the same base wins, so list order decides among
                    // regional variants.
                    foreach (var entry in languageFonts)
                        if (IsValid(entry.FontReference) && !string.IsNullOrEmpty(entry.Language) && entry.Language.StartsWith(baseLanguage + "-", StringComparison.OrdinalIgnoreCase))
                            return entry.FontReference;
                }
            }

            // May itself be null or unset; callers treat that as no font.
            return defaultFontReference;
        }

        /// <summary>
        /// True only for texts that use a routed font with its own material and no skipped font or material.
        /// </summary>
        public bool ShouldRoute(TMP_Text text)
        {
            if (text == null)
                return false;
            // Skip lists beat the routed list.
            if (ContainsName(skippedFontNames, text.font) || ContainsName(skippedMaterialNames, text.fontSharedMaterial))
                return false;
            if (!ContainsName(routedFontNames, text.font))
                return false;
            // A text that uses a custom material derived from the font is not routed, so its
            // effect material is kept.
            return text.fontSharedMaterial == null || text.font == null || text.fontSharedMaterial == text.font.material;
        }

        static bool IsValid(AssetReferenceT<TMP_FontAsset> reference)
        {
            return reference != null && reference.RuntimeKeyIsValid();
        }

        static bool ContainsName<T>(string[] names, T target) where T : UnityEngine.Object
        {
            // A null target or list never matches.
            if (target == null || names == null)
                return false;
            foreach (var name in names)
                if (string.Equals(name, target.name, StringComparison.Ordinal))
                    return true;
            return false;
        }
    }
}
