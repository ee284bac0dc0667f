/*
 * Describes one weapon in the catalog: its id, type, series, rarity, lock and pickup flags, the
 * ids it upgrades or transforms into, its icon address, and an Addressables reference to its
 * WeaponDataSO. The full constructor stores the values and copies the negative types and display
 * modifiers into new collections. The two properties report whether the reference and the icon
 * address are usable.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.AddressableAssets;
using DALROVO;
using DALROVO.ItemData;
using DALROVO.Weapons;

namespace DALROVO
{
    [Serializable]
    public sealed class WeaponCatalogEntry
    {
        [field: SerializeField] public string ID { get; private set; }
        [field: SerializeField] public WeaponType WeaponType { get; private set; }
        [field: SerializeField] public WeaponSeries WeaponSeries { get; private set; }
        [field: SerializeField] public bool InitLocked { get; private set; }
        [field: SerializeField] public ItemRarity Rarity { get; private set; }
        [field: SerializeField] public string UpgradeWeaponId { get; private set; }
        [field: SerializeField] public string TransformWeaponId { get; private set; }
        [field: SerializeField] public bool PickupCandidate { get; private set; }
        [field: SerializeField] public string IconAddress { get; private set; }
        [field: SerializeField] public AssetReferenceT<WeaponDataSO> WeaponDataReference { get; private set; }
        [field: SerializeField] public ItemNegativeType[] NegativeTypes { get; private set; } = Array.Empty<ItemNegativeType>();
        [field: SerializeField] public List<CatalogStatModifierEntry> DisplayStatModifiers { get; private set; } = new();

        /// <summary>
        /// False when the reference is null or has no valid runtime key, so the WeaponDataSO is
        /// only loadable when this is true.
        /// </summary>
        public bool HasValidWeaponReference => WeaponDataReference != null && WeaponDataReference.RuntimeKeyIsValid();
        /// <summary>
        /// Null, empty and whitespace-only addresses all count as missing.
        /// </summary>
        public bool HasIconAddress => !string.IsNullOrWhiteSpace(IconAddress);

        public WeaponCatalogEntry() { }

        public WeaponCatalogEntry(
            string id,
            WeaponType weaponType,
            WeaponSeries weaponSeries,
            bool initLocked,
            ItemRarity rarity,
            string upgradeWeaponId,
            string transformWeaponId,
            bool pickupCandidate,
            string iconAddress,
            IEnumerable<ItemNegativeType> negativeTypes,
            IEnumerable<CatalogStatModifierEntry> displayStatModifiers,
            AssetReferenceT<WeaponDataSO> weaponDataReference)
        {
            ID = id;
            WeaponType = weaponType;
            WeaponSeries = weaponSeries;
            InitLocked = initLocked;
            Rarity = rarity;
            UpgradeWeaponId = upgradeWeaponId;
            TransformWeaponId = transformWeaponId;
            PickupCandidate = pickupCandidate;
            // IconAddress and the id fields are stored as passed and may be null; HasIconAddress
            // treats null the same as blank.
            IconAddress = iconAddress;
            // A null negative-types sequence becomes an empty array, and null modifier entries are
            // filtered out, so callers can iterate both without null checks.
            NegativeTypes = negativeTypes?.ToArray() ?? Array.Empty<ItemNegativeType>();
            DisplayStatModifiers = displayStatModifiers?.Where(entry => entry != null).ToList()
                                   ?? new List<CatalogStatModifierEntry>();
            WeaponDataReference = weaponDataReference;
        }
    }
}
