/*
 * Holds one catalog row describing an affix: its identity, type, rarity, which weapons and weapon
 * series it can roll on, the stat changes shown for it, and an Addressables reference to its full
 * affix data. The full constructor passes its inputs through WeaponModCatalogNormalization and
 * drops null modifier rows. Series checks go through WeaponModApplicability using the IsGeneric
 * flag. CatalogStatModifierEntry is the flat, serializable form of one display modifier, and it
 * converts to and from the StatModifier dictionaries used elsewhere.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using DALROVO.AbilitySystem;
using DALROVO.BuffSystem;
using DALROVO.ModifierSystem;

namespace DALROVO.ItemData
{
    [Serializable]
    public sealed class AffixCatalogEntry
    {
        [field: SerializeField] public string ID { get; private set; }
        [field: SerializeField] public AffixesType AffixesType { get; private set; }
        [field: SerializeField] public ItemRarity Rarity { get; private set; }
        [field: SerializeField] public List<string> ApplicableWeaponIds { get; private set; } = new List<string>();
        [field: SerializeField] public List<WeaponSeries> ApplicableSeries { get; private set; } = new List<WeaponSeries>();
        [field: SerializeField] public WeaponSeries PrimarySeries { get; private set; }
        [field: SerializeField] public List<CatalogStatModifierEntry> DisplayStatModifiers { get; private set; } = new List<CatalogStatModifierEntry>();
        [field: SerializeField] public AssetReferenceT<AffixesDataSO> AffixDataReference { get; private set; }

        /// <summary>
        /// True only when a reference is assigned and its Addressables runtime key is valid.
        /// </summary>
        public bool HasValidAffixReference => AffixDataReference != null && AffixDataReference.RuntimeKeyIsValid();
        public bool IsGeneric => WeaponModApplicability.IsGeneric(ApplicableWeaponIds);

        public AffixCatalogEntry()
        {
        }

        public AffixCatalogEntry(
            string id,
            AffixesType affixesType,
            ItemRarity rarity,
            IEnumerable<string> applicableWeaponIds,
            IEnumerable<WeaponSeries> applicableSeries,
            WeaponSeries primarySeries,
            IEnumerable<CatalogStatModifierEntry> displayStatModifiers,
            AssetReferenceT<AffixesDataSO> affixDataReference)
        {
            ID = id;
            AffixesType = affixesType;
            Rarity = rarity;
            ApplicableWeaponIds = WeaponModCatalogNormalization.NormalizeIds(applicableWeaponIds);
            // A null series argument becomes an empty list here, so the normalization helpers
            // below never receive null.
            List<WeaponSeries> normalizedSeriesSource = applicableSeries != null ? applicableSeries.ToList() : null;
            normalizedSeriesSource ??= new List<WeaponSeries>();
            List<WeaponSeries> normalizedApplicableSeries = normalizedSeriesSource;
            // The primary series is resolved from the series list as passed in, before
            // NormalizeSeries runs, so it sees the caller's contents in the caller's order.
            PrimarySeries = WeaponModCatalogNormalization.ResolvePrimarySeries(primarySeries, normalizedApplicableSeries);
            ApplicableSeries = WeaponModCatalogNormalization.NormalizeSeries(normalizedApplicableSeries);
            // Null modifier rows are dropped, and a null sequence yields an empty list.
            DisplayStatModifiers = displayStatModifiers != null
                ? displayStatModifiers.Where(entry => entry != null).ToList()
                : new List<CatalogStatModifierEntry>();
            AffixDataReference = affixDataReference;
        }

        public bool AppliesToSeries(WeaponSeries weaponSeries)
        {
            return WeaponModApplicability.CatalogAppliesToSeries(IsGeneric, ApplicableSeries, weaponSeries);

        }
    }

    [Serializable]
    public sealed class CatalogStatModifierEntry
    {
        [field: SerializeField] public StatType StatType { get; private set; }
        [field: SerializeField] public StatModType ModType { get; private set; }
        [field: SerializeField] public float Value { get; private set; }

        public CatalogStatModifierEntry()
        {
        }

        public CatalogStatModifierEntry(StatType statType, StatModType modType, float value)
        {
            StatType = statType;
            ModType = modType;
            Value = value;
        }

        /// <summary>
        /// Only the value and mod type carry over, and the stat type stays on this entry, so
        /// callers have to key the result by StatType themselves.
        /// </summary>
        public StatModifier ToStatModifier()
        {
            return new StatModifier(Value, ModType);
        }

        /// <summary>
        /// Flattens a stat-to-modifiers dictionary into one entry per non-null modifier, copying
        /// the dictionary key as StatType. For example, {A: [m1, null, m2], B: null} yields two
        /// entries for A and none for B. A null or empty dictionary yields an empty list.
        /// </summary>
        public static List<CatalogStatModifierEntry> FromDictionary(Dictionary<StatType, List<StatModifier>> source)
        {
            if (source == null || source.Count == 0)
            {
                return new List<CatalogStatModifierEntry>();
            }

            return source.SelectMany(pair => pair.Value != null
                    ? pair.Value.Where(modifier => modifier != null)
                        .Select(modifier => new CatalogStatModifierEntry(pair.Key, modifier.ModType, modifier.Value))
                    : Enumerable.Empty<CatalogStatModifierEntry>())
                .ToList();
        }
    }
}
