/*
 * A serializable catalog row that pairs an item ID with a rarity and an icon address. The empty
 * constructor is there for serialization, and the full constructor stores a null address as empty,
 * so HasIconAddress is false.
 */
using System;
using UnityEngine;

namespace DALROVO
{
    [Serializable]
    public sealed class CatBarItemCatalogEntry
    {
        [field: SerializeField] public string ID { get; private set; }
        [field: SerializeField] public ItemRarity Rarity { get; private set; }
        [field: SerializeField] public string IconAddress { get; private set; }

        public bool HasIconAddress => !string.IsNullOrWhiteSpace(IconAddress);

        public CatBarItemCatalogEntry()
        {
        }

        public CatBarItemCatalogEntry(string id, ItemRarity rarity, string iconAddress)
        {
            ID = id;
            Rarity = rarity;
            IconAddress = iconAddress ?? string.Empty;
        }
    }
}
