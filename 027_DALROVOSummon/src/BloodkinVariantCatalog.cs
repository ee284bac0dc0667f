/*
 * Maps a source entity name to a summon entity name, with an Ultimate flag, a category and a
 * tint/marker appearance for each entry. Lookups go through a dictionary built lazily from the
 * serialized list. OnEnable marks it dirty, and the next TryGetEntry rebuilds it.
 * TryGetEligibleEntry narrows TryGetEntry to entries that are Ultimate-eligible and name a summon.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO.Summon
{
    /// <summary>
    /// Appearance profile applied to Bloodkin summons.
    /// </summary>
    [Serializable]
    public sealed class BloodkinAppearanceProfile
    {
        [field: SerializeField]
        public Color BaseTint { get; private set; } = new Color(0.85f, 0.12f, 0.18f, 1f);

        [field: SerializeField]
        public Color GlowTint { get; private set; } = new Color(1f, 0.08f, 0.12f, 1f);

        [field: SerializeField]
        public bool ShowBloodkinMarker { get; private set; } = true;
    }

    /// <summary>
    /// One mapping from a source entity to its Bloodkin summon variant.
    /// </summary>
    [Serializable]
    public sealed class BloodkinVariantEntry
    {
        [field: SerializeField]
        public string SourceEntityName { get; private set; }

        [field: SerializeField]
        public string SummonEntityName { get; private set; }

        /// <summary>
        /// Starts true, so a new entry counts as eligible unless unchecked, though
        /// TryGetEligibleEntry still rejects it while SummonEntityName is blank.
        /// </summary>
        [field: SerializeField]
        public bool EligibleForUltimate { get; private set; } = true;

        [field: SerializeField]
        [field: TextArea]
        public string IneligibleReason { get; private set; }

        [field: SerializeField]
        public BloodkinVariantCategory Category { get; private set; }

        [field: SerializeField]
        public BloodkinAppearanceProfile AppearanceProfile { get; private set; }
            = new BloodkinAppearanceProfile();
    }

    /// <summary>
    /// Catalog of Bloodkin source-to-summon mappings and per-entry appearance profiles.
    /// </summary>
    [CreateAssetMenu(
        fileName = "BloodkinVariantCatalog",
        menuName = "DALROVO/Summon/Bloodkin Variant Catalog"
    )]
    public sealed class BloodkinVariantCatalogSO : ScriptableObject
    {
        [SerializeField]
        private List<BloodkinVariantEntry> entries = new List<BloodkinVariantEntry>();

        public IReadOnlyList<BloodkinVariantEntry> Entries => entries;

        public bool TryGetEntry(string sourceEntityName, out BloodkinVariantEntry entry)
        {
            EnsureLookup();
            entry = null;
            // Keys compare ordinally, so case matters. A null or whitespace name returns false
            // with entry null.
            return !string.IsNullOrWhiteSpace(sourceEntityName) && lookup.TryGetValue(sourceEntityName, out entry);
        }

        public bool TryGetEligibleEntry(string sourceEntityName, out BloodkinVariantEntry entry)
        {
            if (!TryGetEntry(sourceEntityName, out entry) || !entry.EligibleForUltimate
                || string.IsNullOrWhiteSpace(entry.SummonEntityName))
            {
                entry = null;
                return false;
            }

            return true;
        }

        private void OnEnable()
        {
            // This is the only place that marks the lookup stale. Changes to the list are picked
            // up only after the next OnEnable.
            lookupDirty = true;
        }

        private void EnsureLookup()
        {
            if (!lookupDirty)
            {
                return;
            }

            lookup.Clear();
            for (int i = 0; i < entries.Count; i++)
            {
                var entry = entries[i];
                // Null entries and blank source names never enter the lookup.
                if (entry == null || string.IsNullOrWhiteSpace(entry.SourceEntityName))
                {
                    continue;
                }

                // With duplicate source names, the first entry in list order wins and later ones
                // are ignored.
                if (!lookup.ContainsKey(entry.SourceEntityName))
                {
                    lookup.Add(entry.SourceEntityName, entry);
                }
            }

            lookupDirty = false;
        }

        private readonly Dictionary<string, BloodkinVariantEntry> lookup
            = new Dictionary<string, BloodkinVariantEntry>(StringComparer.Ordinal);

        /// <summary>
        /// Starts true so a lookup made before any OnEnable still builds the dictionary.
        /// </summary>
        private bool lookupDirty = true;
    }
}
