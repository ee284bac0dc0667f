/*
 * Serializable spawn entry that points at a prefab either directly or by an addressable key,
 * together with a start wave, a cooldown (CD) and a spawn position.
 */
using System;
using UnityEngine;

namespace DALROVO
{
    [Serializable]
    public struct RandomItem
    {
        [field: SerializeField] public GameObject Item { get; private set; }
        [field: SerializeField] public string ItemAddress { get; private set; }

        [field: SerializeField] public int StartWave { get; private set; }
        [field: SerializeField] public int CD { get; private set; }
        [field: SerializeField] public Vector3 Position { get; private set; }

        /// <summary>
        /// Prefers the prefab's name and falls back to the address, so entries naming the same
        /// prefab share one key.
        /// </summary>
        public string CooldownKey
        {
            get
            {
                if (Item != null)
                {
                    return Item.name;
                }

                return ItemAddress;
            }
        }

        /// <summary>
        /// Returns the direct prefab first and null when no address is set. Otherwise it loads
        /// through the addressable cache, passing "RandomItem" as the caller name.
        /// </summary>
        public GameObject ResolveItem()
        {
            if (Item != null)
            {
                return Item;
            }

            if (string.IsNullOrEmpty(ItemAddress))
            {
                return null;
            }

            return Runtime.ConfigPrefabAddressableCache.Load(ItemAddress, nameof(RandomItem));
        }
    }
}
