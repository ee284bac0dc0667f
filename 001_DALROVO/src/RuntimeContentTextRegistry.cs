/*
 * Keeps content names and descriptions in a process-wide table, where each batch belongs to an
 * owner id and the keys combine a kind with an ordinal content id. Register validates an entire
 * batch before inserting any of it. It returns a token whose disposal removes every key that owner
 * added. Lookups take the localized text for the requested or current locale, fall back to the
 * default text and then to the content id itself, and sanitize the result. Sanitizing caps the
 * length and strips every rich-text tag that is not on a small allow-list. Both tables are cleared
 * when the subsystem registers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using PixelCrushers.DialogueSystem;
using UnityEngine;

namespace DALROVO
{
    public sealed class RuntimeContentTextEntry
    {
        static readonly IReadOnlyDictionary<string, string> EmptyLocalizedText =
            new Dictionary<string, string>(StringComparer.Ordinal);

        public RuntimeContentTextEntry(
            RuntimeContentTextKind kind, string contentId, string defaultName,
            string defaultDescription,
            IReadOnlyDictionary<string, string> localizedNames,
            IReadOnlyDictionary<string, string> localizedDescriptions)
        {
            Kind = kind;
            ContentId = contentId ?? string.Empty;
            DefaultName = defaultName ?? string.Empty;
            DefaultDescription = defaultDescription ?? string.Empty;
            LocalizedNames = localizedNames ?? EmptyLocalizedText;
            LocalizedDescriptions = localizedDescriptions ?? EmptyLocalizedText;
        }

        public RuntimeContentTextKind Kind { get; }
        public string ContentId { get; }
        public string DefaultName { get; }
        public string DefaultDescription { get; }
        public IReadOnlyDictionary<string, string> LocalizedNames { get; }
        public IReadOnlyDictionary<string, string> LocalizedDescriptions { get; }
    }

    public static class RuntimeContentTextRegistry
    {
        /// <summary>
        /// The same content id may exist under different kinds: ("Item","sword") and
        /// ("Enemy","sword") are separate keys.
        /// </summary>
        readonly struct TextKey : IEquatable<TextKey>
        {
            public TextKey(RuntimeContentTextKind kind, string contentId)
            {
                Kind = kind;
                ContentId = contentId;
            }

            RuntimeContentTextKind Kind { get; }
            string ContentId { get; }

            public bool Equals(TextKey other) =>
                Kind == other.Kind && StringComparer.Ordinal.Equals(ContentId, other.ContentId);

            public override bool Equals(object obj) => obj is TextKey key && Equals(key);

            /// <summary>
            /// Multiplying the kind by 397 before the XOR spreads kinds apart in the hash. A null
            /// id is hashed as empty.
            /// </summary>
            public override int GetHashCode() =>
                ((int)Kind * 397) ^ StringComparer.Ordinal.GetHashCode(ContentId ?? string.Empty);
        }

        sealed class OwnedTextEntry
        {
            public OwnedTextEntry(RuntimeContentTextEntry entry) => Entry = entry;
            public RuntimeContentTextEntry Entry { get; }
        }

        sealed class RuntimeTextRegistration : IDisposable
        {
            string ownerId;

            public RuntimeTextRegistration(string ownerId) => this.ownerId = ownerId;

            public void Dispose()
            {
                // Clearing ownerId after the first Dispose makes later calls do nothing, so one
                // token never removes a later registration under the same owner id.
                if (ownerId == null) return;
                UnregisterOwner(ownerId);
                ownerId = null;
            }
        }

        /// <summary>
        /// Localized or default text longer than this is cut to its first 65536 characters before
        /// tags are stripped.
        /// </summary>
        const int MaxRenderedCharacters = 65536;
        /// <summary>
        /// Matches any span from "&lt;" up to the next "&gt;". A "&lt;" that has no closing "&gt;"
        /// is not matched and stays in the text.
        /// </summary>
        static readonly Regex RichTextTag = new Regex(
            "<[^>]*>",
            RegexOptions.CultureInvariant | RegexOptions.Compiled);
        /// <summary>
        /// Keeps opening or closing b, i, u, s, color and size tags, optionally with "=#" and 6 to
        /// 8 hex digits, or with 1 to 3 digits and an optional "%". For example
        /// "&lt;color=#FF0000&gt;" and "&lt;size=120%&gt;" survive, while "&lt;color=red&gt;" and
        /// "&lt;sprite=1&gt;" are removed.
        /// </summary>
        static readonly Regex AllowedTag = new Regex(
            "^</?(?:b|i|u|s|color|size)" +
            "(?:=(?:#[0-9a-fA-F]{6,8}|[0-9]{1,3}%?))?>$",
            RegexOptions.CultureInvariant | RegexOptions.Compiled);
        static readonly Dictionary<TextKey, OwnedTextEntry> entries =
            new Dictionary<TextKey, OwnedTextEntry>();
        /// <summary>
        /// Records which keys each owner added, so that unregistering removes exactly those keys
        /// and nothing else.
        /// </summary>
        static readonly Dictionary<string, HashSet<TextKey>> keysByOwner =
            new Dictionary<string, HashSet<TextKey>>(StringComparer.Ordinal);

        public static int EntryCount => entries.Count;

        /// <summary>
        /// Runs at subsystem registration, so static state left over from a previous play session
        /// is emptied even when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetForSubsystemRegistration()
        {
            entries.Clear();
            keysByOwner.Clear();
        }

        /// <summary>
        /// Registers immutable content text and returns a token that unregisters only this snapshot.
        /// </summary>
        public static IDisposable Register(
            string ownerId, IEnumerable<RuntimeContentTextEntry> textEntries)
        {
            if (string.IsNullOrWhiteSpace(ownerId))
                throw new ArgumentException(
                    "Runtime text owner id is required.", nameof(ownerId));
            // An owner may hold only one live registration. The earlier token must be disposed
            // before the same id can register again.
            if (keysByOwner.ContainsKey(ownerId))
                throw new InvalidOperationException(
                    $"Runtime text owner is already registered: {ownerId}");

            // A null sequence registers the owner with no entries. That still reserves the owner
            // id until the token is disposed.
            RuntimeContentTextEntry[] values = textEntries?.ToArray() ??
                Enumerable.Empty<RuntimeContentTextEntry>().ToArray();
            var incomingKeys = new HashSet<TextKey>();
            // This first pass only validates, so a null entry, a blank id, a duplicate within the
            // batch or a key already owned by anyone throws before the tables change.
            foreach (RuntimeContentTextEntry value in values)
            {
                if (value == null || string.IsNullOrWhiteSpace(value.ContentId))
                    throw new InvalidOperationException(
                        "Runtime text entries require a content id.");
                var incomingKey = new TextKey(value.Kind, value.ContentId);
                if (!incomingKeys.Add(incomingKey) || entries.ContainsKey(incomingKey))
                    throw new InvalidOperationException(
                        $"Runtime text id already exists: {value.Kind}/{value.ContentId}");
            }
            foreach (RuntimeContentTextEntry value in values)
            {
                var key = new TextKey(value.Kind, value.ContentId);
                entries.Add(key, new OwnedTextEntry(value));
            }
            // The owner is recorded only after every entry has been added, keeping the two
            // dictionaries consistent.
            keysByOwner.Add(ownerId, incomingKeys);
            return new RuntimeTextRegistration(ownerId);
        }

        public static bool TryGetName(
            RuntimeContentTextKind kind, string contentId, out string text) =>
            TryGetName(kind, contentId, GetCurrentLocale(), out text);

        public static bool TryGetName(
            RuntimeContentTextKind kind, string contentId, string locale, out string text) =>
            TryResolve(kind, contentId, locale, description: false, out text);

        public static bool TryGetDescription(
            RuntimeContentTextKind kind, string contentId, out string text) =>
            TryGetDescription(kind, contentId, GetCurrentLocale(), out text);

        public static bool TryGetDescription(
            RuntimeContentTextKind kind, string contentId, string locale, out string text) =>
            TryResolve(kind, contentId, locale, description: true, out text);

        static bool TryResolve(
            RuntimeContentTextKind kind, string contentId, string locale,
            bool description, out string text)
        {
            text = null;
            // Returns false only for a blank id or an unregistered key. A registered key always
            // yields true with some text.
            if (string.IsNullOrWhiteSpace(contentId) ||
                !entries.TryGetValue(new TextKey(kind, contentId), out OwnedTextEntry owned))
                return false;
            RuntimeContentTextEntry entry = owned.Entry;
            IReadOnlyDictionary<string, string> localizedValues = description
                ? entry.LocalizedDescriptions
                : entry.LocalizedNames;
            string defaultValue = description ? entry.DefaultDescription : entry.DefaultName;
            // For example, with locale "fr", a blank French name and the default "Sword", the
            // result is "Sword". If the default is also blank, the unsanitized content id is
            // returned.
            if (!string.IsNullOrWhiteSpace(locale) &&
                localizedValues.TryGetValue(locale, out string localized) &&
                !string.IsNullOrWhiteSpace(localized))
                text = Sanitize(localized);
            else if (!string.IsNullOrWhiteSpace(defaultValue))
                text = Sanitize(defaultValue);
            else
                text = contentId;
            return true;
        }

        static string GetCurrentLocale()
        {
            // Dialogue System's current language takes priority, and the user-settings language
            // code is used only when that language is blank.
            string current = Localization.Language;
            return string.IsNullOrWhiteSpace(current)
                ? RuntimeUserSettings.Current.LanguageCode
                : current;
        }

        static string Sanitize(string value)
        {
            if (string.IsNullOrEmpty(value)) return string.Empty;
            string bounded = value.Length <= MaxRenderedCharacters
                ? value
                : value.Substring(0, MaxRenderedCharacters);
            // Each tag match is kept if it is allowed, otherwise replaced with nothing, while the
            // text between tags is left untouched.
            return RichTextTag.Replace(bounded, match =>
                AllowedTag.IsMatch(match.Value) ? match.Value : string.Empty);
        }

        static void UnregisterOwner(string ownerId)
        {
            // Unknown owners are ignored, so unregistering twice or unregistering an owner that
            // never registered does nothing.
            if (!keysByOwner.TryGetValue(ownerId, out HashSet<TextKey> ownerKeys)) return;
            foreach (TextKey key in ownerKeys) entries.Remove(key);
            keysByOwner.Remove(ownerId);
        }
    }
}
