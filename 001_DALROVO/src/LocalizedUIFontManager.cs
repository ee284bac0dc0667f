/*
 * Swaps TMP text fonts to the font configured for a Dialogue System language. Each font is loaded
 * synchronously through Addressables and cached by asset GUID. ApplyLanguage is the main path: it
 * resolves the language font, puts it at the front of the placeholder fonts' fallback lists, and
 * reroutes every TMP text in the scene. It then lets TMPTrueShadowSync refresh shadowed texts and
 * finally releases font handles that are no longer needed. loadedFonts and fontHandles always gain
 * and lose a key together, while retainedFontCounts keeps leased fonts alive through those
 * releases.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using PixelCrushers.DialogueSystem;
using DALROVO;
using TMPro;
using UnityEngine;
using UnityEngine.AddressableAssets;
using UnityEngine.ResourceManagement.AsyncOperations;

namespace DALROVO
{
    /// <summary>
    /// Applies language-specific UI fonts to targeted TMP texts. Text stays on the normal UI canvas;
    /// only the font asset changes.
    /// </summary>
    public static class LocalizedUIFontManager
    {
        const string ConfigResourcePath = "UIFontLocaleConfig";
        /// <summary>
        /// ReleaseFontsExcept never releases the font configured for this language, because it
        /// serves as the serialized placeholder.
        /// </summary>
        const string SerializedPlaceholderLanguage = "en-US";

        static UIFontLocaleConfig config;
        static readonly Dictionary<string, TMP_FontAsset> loadedFonts = new Dictionary<string, TMP_FontAsset>();
        static readonly Dictionary<string, AsyncOperationHandle<TMP_FontAsset>> fontHandles = new Dictionary<string, AsyncOperationHandle<TMP_FontAsset>>();
        /// <summary>
        /// A key is present only while at least one lease for that font GUID is undisposed.
        /// </summary>
        static readonly Dictionary<string, int> retainedFontCounts = new Dictionary<string, int>();

        sealed class FontLease : IDisposable
        {
            /// <summary>
            /// The null key makes Dispose a no-op; this lease is returned when nothing was
            /// retained.
            /// </summary>
            public static readonly IDisposable Empty = new FontLease(null);
            string key;

            public FontLease(string key)
            {
                this.key = key;
            }

            public void Dispose()
            {
                if (key == null)
                    return;
                string retainedKey = key;
                // Clearing the key first makes a second Dispose do nothing, so one lease never
                // decrements twice.
                key = null;
                ReleaseFontRetention(retainedKey);
            }
        }

        public static UIFontLocaleConfig Config
        {
            get
            {
                // A missing asset leaves config null, so Resources.Load is tried again on the next
                // access.
                if (config == null)
                    config = Resources.Load<UIFontLocaleConfig>(ConfigResourcePath);
                return config;
            }
        }

        public static TMP_FontAsset GetFontForLanguage(string language)
        {
            var current = Config;
            // The config resolves an exact match, then the same base language, then the default
            // reference. The result is null when there is no config or the load fails.
            return current == null ? null : LoadFont(current.GetFontReferenceForLanguage(language));
        }

        /// <summary>
        /// Loads the language-name label font and holds it until the returned disposable is disposed.
        /// Pair this with <see cref="ApplyLanguageNameFontToText"/>.
        /// </summary>
        public static IDisposable RetainLanguageNameFont()
        {
            var current = Config;
            var reference = current != null ? current.LanguageNameFontReference : null;
            if (reference == null || !reference.RuntimeKeyIsValid())
                return FontLease.Empty;
            // The count is raised only after a successful load, so a lease never pins a font
            // without a handle.
            if (LoadFont(reference) == null)
                return FontLease.Empty;

            var key = reference.AssetGUID;
            // A missing key reads as count 0. Two calls leave the count at 2, and the font
            // survives until both leases are disposed.
            retainedFontCounts.TryGetValue(key, out var count);
            retainedFontCounts[key] = count + 1;
            return new FontLease(key);
        }

        /// <summary>
        /// Applies the language-name font without entering full routing. Returns false if
        /// the text is missing or the font could not be loaded.
        /// </summary>
        public static bool ApplyLanguageNameFontToText(TMP_Text text)
        {
            var current = Config;
            var font = LoadFont(current != null ? current.LanguageNameFontReference : null);
            // The font is loaded even when text is null, so it stays cached until a later release
            // pass.
            if (text == null || font == null) return false;
            text.font = font;
            if (font.material != null)
                text.fontSharedMaterial = font.material;
            return true;
        }

        /// <summary>
        /// Applies the runtime current language. Use when dynamically instantiated UI needs the
        /// active language's font but does not record its own language history.
        /// </summary>
        public static bool ApplyCurrentLanguageFontToText(TMP_Text text)
        {
            if (text == null) return false;
            var font = GetFontForLanguage(Localization.Language);
            if (font == null) return false;

            text.font = font;
            if (font.material != null)
                text.fontSharedMaterial = font.material;
            return true;
        }

        /// <summary>
        /// Applies fonts and releases any language font handle that is no longer required.
        /// </summary>
        public static void ApplyCurrentLanguage()
        {
            ApplyLanguage(Localization.Language);
        }

        /// <summary>
        /// Applies all routed field texts for one immutable language request. The retained handles
        /// are released only after the scene texts have been updated.
        /// </summary>
        public static void ApplyLanguage(string language)
        {
            // Returns before touching any text when there is no config or no loadable font, so a
            // failed load leaves the scene on its previous fonts.
            if (Config == null)
                return;
            var languageFont = GetFontForLanguage(language);
            if (languageFont == null)
                return;
            // Fallbacks are updated before the texts, so texts that keep a placeholder font can
            // draw missing glyphs from the new language font.
            UpdatePlaceholderFallbacks(languageFont);
            TMPTrueShadowSync.BeginLanguageChange();
            // true includes inactive objects, so hidden UI also gets the new font.
            var texts = UnityEngine.Object.FindObjectsOfType<TMP_Text>(true);
            foreach (var text in texts)
            {
                // Texts that were not rerouted are marked dirty so they rebuild against the
                // changed fallback lists. Every text is offered to the shadow sync either way.
                if (!ApplyToText(text, language, true))
                    text.SetAllDirty();
                TMPTrueShadowSync.Track(text);
            }
            TMPTrueShadowSync.ApplyLanguageChange();
            // Release runs last, after every text has been pointed at the new font.
            ReleaseFontsExcept(language);
        }

        static void UpdatePlaceholderFallbacks(TMP_FontAsset languageFont)
        {
            // Skipped outside play mode because this step edits the font assets' fallback tables.
            if (!Application.isPlaying || Config == null)
                return;

            foreach (var placeholder in EnumeratePlaceholderFonts())
            {
                if (placeholder == null || placeholder == languageFont)
                    continue;
                var fallbacks = placeholder.fallbackFontAssetTable ?? (placeholder.fallbackFontAssetTable = new List<TMP_FontAsset>());
                // Drops destroyed entries and fonts with routed names, so repeated language
                // switches leave one language font in front instead of piling them up.
                fallbacks.RemoveAll(font => font == null || IsManagedLanguageFont(font));
                fallbacks.Insert(0, languageFont);
            }
        }

        /// <summary>
        /// Yields at most two fonts: the en-US configured font, loading it if needed, and TMP's
        /// global default font asset.
        /// </summary>
        static IEnumerable<TMP_FontAsset> EnumeratePlaceholderFonts()
        {
            var serialized = GetFontForLanguage(SerializedPlaceholderLanguage);
            if (serialized != null)
                yield return serialized;
            if (TMP_Settings.defaultFontAsset != null)
                yield return TMP_Settings.defaultFontAsset;
        }

        static bool IsManagedLanguageFont(TMP_FontAsset font)
        {
            var current = Config;
            if (current == null)
                return false;

            foreach (var name in current.RoutedFontNames)
                if (string.Equals(name, font.name, StringComparison.Ordinal))
                    return true;
            return false;
        }

        /// <summary>
        /// Applies fonts to all matching TMP texts under the supplied root.
        /// </summary>
        public static void ApplyTo(GameObject root, string language = null)
        {
            // Unlike ApplyLanguage, this marks only rerouted texts dirty and leaves fallbacks,
            // shadows and handle release alone.
            if (root == null || Config == null)
                return;
            var texts = root.GetComponentsInChildren<TMP_Text>(true);
            foreach (var text in texts)
            {
                if (ApplyToText(text, language, true))
                    text.SetAllDirty();
            }
        }

        /// <summary>
        /// Safe to call from a TMP display subscription. It changes only the font references.
        /// </summary>
        public static bool ApplyToText(TMP_Text text, string language = null)
        {
            return ApplyToText(text, language, false);
        }

        static bool ApplyToText(TMP_Text text, string language, bool allowMissingFontRecovery)
        {
            var current = Config;
            if (current == null || text == null)
                return false;
            // ShouldRoute cannot match a text with neither font nor material, so the bulk paths
            // assign it the language font anyway. The public overload passes false and never does
            // this.
            bool missingFontRecoveryAllowed = allowMissingFontRecovery && text.font == null && text.fontSharedMaterial == null;
            if (!missingFontRecoveryAllowed && !current.ShouldRoute(text))
                return false;

            // A null or empty language means the current Dialogue System language.
            var font = GetFontForLanguage(string.IsNullOrEmpty(language) ? Localization.Language : language);
            if (font == null)
                return false;
            text.font = font;
            if (font.material != null)
                text.fontSharedMaterial = font.material;
            return true;
        }

        static TMP_FontAsset LoadFont(AssetReferenceT<TMP_FontAsset> reference)
        {
            if (reference == null || !reference.RuntimeKeyIsValid())
                return null;

            var key = reference.AssetGUID;
            // A cached entry that Unity reports as null, such as a destroyed asset, falls through
            // to a reload.
            if (loadedFonts.TryGetValue(key, out var cached) && cached != null)
                return cached;
            // The stale handle is released before reloading, so the old load is not kept and the
            // two dictionaries stay paired.
            if (fontHandles.TryGetValue(key, out var staleHandle))
            {
                Addressables.Release(staleHandle);
                fontHandles.Remove(key);
                loadedFonts.Remove(key);
            }

            var handle = Addressables.LoadAssetAsync<TMP_FontAsset>(reference);
            // Blocks until the Addressables load finishes, so every caller can use the font
            // immediately.
            var font = handle.WaitForCompletion();
            if (font == null)
            {
                // A failed load keeps no handle, so the next call retries from scratch.
                Addressables.Release(handle);
                Debug.LogError($"[{nameof(LocalizedUIFontManager)}] Failed to load font for guid {key}.");
                return null;
            }

            loadedFonts[key] = font;
            fontHandles[key] = handle;
            return font;
        }

        static void ReleaseFontsExcept(string language)
        {
            var current = Config;
            if (current == null)
                return;

            // keepKey follows the same fallback as GetFontForLanguage, so a language that maps to
            // the default font keeps the default loaded.
            var keepKey = current.GetFontReferenceForLanguage(language)?.AssetGUID;
            var placeholderKey = current.GetFontReferenceForLanguage(SerializedPlaceholderLanguage)?.AssetGUID;
            // Keys are gathered first because removing from fontHandles while enumerating it would
            // throw.
            List<string> toRelease = null;
            foreach (var pair in fontHandles)
            {
                if (!string.Equals(pair.Key, keepKey, StringComparison.Ordinal)
                    && !string.Equals(pair.Key, placeholderKey, StringComparison.Ordinal)
                    && !retainedFontCounts.ContainsKey(pair.Key))
                {
                    (toRelease ?? (toRelease = new List<string>())).Add(pair.Key);
                }
            }

            if (toRelease == null)
                return;
            foreach (var key in toRelease)
            {
                Addressables.Release(fontHandles[key]);
                fontHandles.Remove(key);
                loadedFonts.Remove(key);
            }
        }

        static void ReleaseFontRetention(string key)
        {
            // Unknown or empty keys are ignored, so extra release calls do nothing.
            if (string.IsNullOrEmpty(key) || !retainedFontCounts.TryGetValue(key, out var count))
                return;

            // A count of 2 becomes 1 and the font stays. A count of 1 removes the key, which lets
            // the pass below release the font unless it belongs to the current language or the
            // placeholder.
            if (count <= 1)
                retainedFontCounts.Remove(key);
            else
                retainedFontCounts[key] = count - 1;

            // Releasing a non-current secondary font should not wait for the next language change.
            ReleaseFontsExcept(Localization.Language);
        }
    }
}
