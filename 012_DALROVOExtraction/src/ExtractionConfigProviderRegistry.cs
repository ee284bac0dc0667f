/*
 * Keeps a process-wide set of extraction config providers in two sources, an unkeyed list and a
 * string-keyed dictionary, and derives from them one merged list exposed as RegisteredProviders,
 * with no instance appearing twice by reference. Each call that changes a source runs
 * RebuildProviders and then raises ProvidersChanged, so listeners always find the merged list
 * already rebuilt. Keyed removal matches keys by ordinal prefix and can spare keys under preserved
 * prefixes. CreateProviderSnapshotExcludingKeyPrefix builds a separate copy that leaves one key
 * prefix out. All state is static.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Holds extraction configuration providers without allowing callers to mutate the active
    /// provider list directly.
    /// </summary>
    public static class ExtractionConfigProviderRegistry
    {
        /// <summary>
        /// Merged view built from UnkeyedProviders and then KeyedProviders; only RebuildProviders
        /// and ClearForTests change it.
        /// </summary>
        private static readonly List<IExtractionPlayableConfigProvider> Providers =
            new List<IExtractionPlayableConfigProvider>();

        /// <summary>
        /// Providers registered without a key, kept in registration order; Register refuses an
        /// instance already in this list by reference.
        /// </summary>
        private static readonly List<IExtractionPlayableConfigProvider> UnkeyedProviders =
            new List<IExtractionPlayableConfigProvider>();

        /// <summary>
        /// One provider per key; the default string comparer is ordinal, so key matching is
        /// case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, IExtractionPlayableConfigProvider> KeyedProviders =
            new Dictionary<string, IExtractionPlayableConfigProvider>();

        /// <summary>
        /// Returns the live merged list rather than a copy, so a held reference reflects later
        /// registrations; CreateProviderSnapshotExcludingKeyPrefix gives a separate list.
        /// </summary>
        public static IReadOnlyList<IExtractionPlayableConfigProvider> RegisteredProviders => Providers;

        /// <summary>
        /// Adds an unkeyed provider once. Null entries are rejected.
        /// </summary>
        public static bool Register(IExtractionPlayableConfigProvider provider)
        {
            // The duplicate check is by reference and only against the unkeyed list, so an
            // instance already registered under a key can still be added here; the rebuild then
            // lists it once.
            if (provider == null || ContainsProvider(UnkeyedProviders, provider))
            {
                return false;
            }

            UnkeyedProviders.Add(provider);
            RebuildProviders();
            NotifyProvidersChanged();
            return true;
        }

        /// <summary>
        /// Adds or replaces a keyed provider. Empty keys or null entries are rejected.
        /// </summary>
        public static bool Register(string providerKey, IExtractionPlayableConfigProvider provider)
        {
            if (string.IsNullOrWhiteSpace(providerKey) || provider == null)
            {
                return false;
            }

            // Re-registering the same instance under its existing key returns true without
            // rebuilding or notifying; a different instance replaces the old one and triggers
            // both.
            if (KeyedProviders.TryGetValue(providerKey, out var existing))
            {
                var replaced = !ReferenceEquals(existing, provider);
                KeyedProviders[providerKey] = provider;
                if (replaced)
                {
                    RebuildProviders();
                    NotifyProvidersChanged();
                }
                return true;
            }

            KeyedProviders[providerKey] = provider;
            RebuildProviders();
            NotifyProvidersChanged();
            return true;
        }

        /// <summary>
        /// Removes keyed providers by prefix. Null or empty prefixes match nothing.
        /// </summary>
        public static int UnregisterByKeyPrefix(string providerKeyPrefix)
        {
            if (string.IsNullOrEmpty(providerKeyPrefix))
            {
                return 0;
            }

            // Matching keys are collected first because removing from a Dictionary while
            // enumerating its Keys throws.
            var keysToRemove = new List<string>();
            foreach (var key in KeyedProviders.Keys)
            {
                // Ordinal, case-sensitive match: prefix "mod." removes "mod.a" but not "Mod.a".
                if (key.StartsWith(providerKeyPrefix, StringComparison.Ordinal))
                {
                    keysToRemove.Add(key);
                }
            }

            foreach (var key in keysToRemove)
            {
                KeyedProviders.Remove(key);
            }

            // Nothing is rebuilt or announced when no key matched, so a return of 0 means the set
            // is unchanged.
            if (keysToRemove.Count > 0)
            {
                RebuildProviders();
                NotifyProvidersChanged();
            }

            return keysToRemove.Count;
        }

        /// <summary>
        /// Removes keyed providers by owner prefix while preserving keys that start with any preserved prefix.
        /// </summary>
        public static int UnregisterByKeyPrefixExcept(
            string providerKeyPrefix,
            IReadOnlyList<string> preservedProviderKeyPrefixes)
        {
            if (string.IsNullOrEmpty(providerKeyPrefix))
            {
                return 0;
            }

            var keysToRemove = new List<string>();
            foreach (var key in KeyedProviders.Keys)
            {
                // Example: prefix "mod." with preserved ["mod.keep."] removes "mod.a" but keeps
                // "mod.keep.b"; a null preserved list spares nothing.
                if (key.StartsWith(providerKeyPrefix, StringComparison.Ordinal)
                    && !StartsWithAnyPrefix(key, preservedProviderKeyPrefixes))
                {
                    keysToRemove.Add(key);
                }
            }

            foreach (var key in keysToRemove)
            {
                KeyedProviders.Remove(key);
            }

            if (keysToRemove.Count > 0)
            {
                RebuildProviders();
                NotifyProvidersChanged();
            }

            return keysToRemove.Count;
        }

        public static List<IExtractionPlayableConfigProvider> CreateProviderSnapshotExcludingKeyPrefix(
            string providerKeyPrefix)
        {
            List<IExtractionPlayableConfigProvider> snapshot = new List<IExtractionPlayableConfigProvider>();
            // With no prefix the merged list is copied unchanged; in both paths the caller owns
            // the returned list.
            if (string.IsNullOrEmpty(providerKeyPrefix))
            {
                snapshot.AddRange(Providers);
                return snapshot;
            }

            // Built from the sources rather than filtered from Providers, because merged entries
            // carry no key; an instance that is also unkeyed, or also registered under a key
            // outside the prefix, stays in the snapshot.
            AddUniqueProviders(snapshot, UnkeyedProviders);
            foreach (KeyValuePair<string, IExtractionPlayableConfigProvider> entry in KeyedProviders)
            {
                if (!entry.Key.StartsWith(providerKeyPrefix, StringComparison.Ordinal))
                {
                    AddProviderIfMissing(snapshot, entry.Value);
                }
            }

            return snapshot;
        }

        /// <summary>
        /// Resulting order: unkeyed providers in registration order, then keyed ones in dictionary
        /// enumeration order, each instance once.
        /// </summary>
        private static void RebuildProviders()
        {
            Providers.Clear();
            AddUniqueProviders(Providers, UnkeyedProviders);
            foreach (var provider in KeyedProviders.Values)
            {
                AddProviderIfMissing(Providers, provider);
            }
        }

        private static void AddUniqueProviders(
            List<IExtractionPlayableConfigProvider> target,
            IReadOnlyList<IExtractionPlayableConfigProvider> providers)
        {
            if (providers == null)
            {
                return;
            }

            for (int i = 0; i < providers.Count; i++)
            {
                AddProviderIfMissing(target, providers[i]);
            }
        }

        private static void AddProviderIfMissing(
            List<IExtractionPlayableConfigProvider> target,
            IExtractionPlayableConfigProvider provider)
        {
            if (provider == null || ContainsProvider(target, provider))
            {
                return;
            }

            target.Add(provider);
        }

        /// <summary>
        /// Linear scan by reference equality; any Equals override on a provider is not consulted.
        /// </summary>
        private static bool ContainsProvider(
            IReadOnlyList<IExtractionPlayableConfigProvider> providers,
            IExtractionPlayableConfigProvider provider)
        {
            if (providers == null || provider == null)
            {
                return false;
            }

            for (int i = 0; i < providers.Count; i++)
            {
                if (ReferenceEquals(providers[i], provider))
                {
                    return true;
                }
            }

            return false;
        }

        private static bool StartsWithAnyPrefix(string value, IReadOnlyList<string> prefixes)
        {
            if (string.IsNullOrEmpty(value) || prefixes == null)
            {
                return false;
            }

            for (int i = 0; i < prefixes.Count; i++)
            {
                var prefix = prefixes[i];
                // Null or empty preserved entries are skipped, since an empty prefix would match
                // every key and spare everything.
                if (!string.IsNullOrEmpty(prefix) && value.StartsWith(prefix, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Raised synchronously after the merged list is rebuilt, inside the Register or Unregister
        /// call that changed it.
        /// </summary>
        internal static event Action ProvidersChanged;

        private static void NotifyProvidersChanged()
        {
            ProvidersChanged?.Invoke();
        }

        /// <summary>
        /// Empties all three collections without raising ProvidersChanged.
        /// </summary>
        internal static void ClearForTests()
        {
            Providers.Clear();
            UnkeyedProviders.Clear();
            KeyedProviders.Clear();
        }
    }
}
