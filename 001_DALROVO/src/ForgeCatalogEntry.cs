/*
 * Describes one forge item in the weapon catalog: its id, rarity, the weapon ids and series it
 * applies to, negative types, stat modifiers to display, icon addresses, and an Addressables
 * reference to its WeaponForgeDataSO. The full constructor normalizes its inputs and replaces null
 * collections and strings with empty values. Applicability checks go through
 * WeaponModApplicability, which decides both the generic case and whether a weapon series matches.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALROVO.ItemData;
using UnityEngine;
using UnityEngine.AddressableAssets;
using DALROVO;

namespace DALROVO
{
    [Serializable]
    public sealed class ForgeCatalogEntry
    {
        [field: SerializeField] public string ID { get; private set; }
        [field: SerializeField] public ItemRarity Rarity { get; private set; }
        [field: SerializeField] public List<string> ApplicableWeaponIds { get; private set; } = new();
        [field: SerializeField] public List<WeaponSeries> ApplicableSeries { get; private set; } = new();
        [field: SerializeField] public WeaponSeries PrimarySeries { get; private set; }
        [field: SerializeField] public ItemNegativeType[] NegativeTypes { get; private set; } = Array.Empty<ItemNegativeType>();
        [field: SerializeField] public List<CatalogStatModifierEntry> DisplayStatModifiers { get; private set; } = new();
        [field: SerializeField] public string IconAddress { get; private set; }
        [field: SerializeField] public string FallbackWeaponIconAddress { get; private set; }
        [field: SerializeField] public AssetReferenceT<WeaponForgeDataSO> ForgeDataReference { get; private set; }

        /// <summary>
        /// Needs a reference object whose runtime key is valid, so an unset AssetReferenceT reports
        /// false without throwing.
        /// </summary>
        public bool HasValidForgeReference => ForgeDataReference != null && ForgeDataReference.RuntimeKeyIsValid();
        public bool IsGeneric => WeaponModApplicability.IsGeneric(ApplicableWeaponIds);
        public bool HasIconAddress => !string.IsNullOrWhiteSpace(IconAddress);
        public bool HasFallbackWeaponIconAddress => !string.IsNullOrWhiteSpace(FallbackWeaponIconAddress);

        public ForgeCatalogEntry() { }

        public ForgeCatalogEntry(
            string id,
            ItemRarity rarity,
            IEnumerable<string> applicableWeaponIds,
            IEnumerable<WeaponSeries> applicableSeries,
            WeaponSeries primarySeries,
            IEnumerable<ItemNegativeType> negativeTypes,
            IEnumerable<CatalogStatModifierEntry> displayStatModifiers,
            string iconAddress,
            string fallbackWeaponIconAddress,
            AssetReferenceT<WeaponForgeDataSO> forgeDataReference)
        {
            ID = id;
            Rarity = rarity;
            ApplicableWeaponIds = WeaponModCatalogNormalization.NormalizeIds(applicableWeaponIds);
            // The series input is materialized once because two calls read it.
            // ResolvePrimarySeries gets the raw list before NormalizeSeries builds the stored one,
            // and null input becomes an empty list.
            var sourceSeries = applicableSeries?.ToList() ?? new List<WeaponSeries>();
            PrimarySeries = WeaponModCatalogNormalization.ResolvePrimarySeries(primarySeries, sourceSeries);
            ApplicableSeries = WeaponModCatalogNormalization.NormalizeSeries(sourceSeries);
            // Null negative types, modifier lists and icon addresses become empty values, and null
            // modifier entries are dropped. ID and ForgeDataReference are stored as given.
            NegativeTypes = negativeTypes?.ToArray() ?? Array.Empty<ItemNegativeType>();
            DisplayStatModifiers = displayStatModifiers?.Where(entry => entry != null).ToList() ?? new List<CatalogStatModifierEntry>();
            IconAddress = iconAddress ?? string.Empty;
            FallbackWeaponIconAddress = fallbackWeaponIconAddress ?? string.Empty;
            ForgeDataReference = forgeDataReference;
        }

        /// <summary>
        /// Passes IsGeneric and the normalized ApplicableSeries to the shared check, so the result
        /// follows the same normalization the constructor applied.
        /// </summary>
        public bool AppliesToSeries(WeaponSeries weaponSeries)
            => WeaponModApplicability.CatalogAppliesToSeries(IsGeneric, ApplicableSeries, weaponSeries);
    }
}
