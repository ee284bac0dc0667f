/*
 * Keeps each owned item's container, subtype and location id in a list, one entry per item id.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// The one location of every owned item. An item is registered once; a move names the
    /// container the caller expects it in and fails when it is elsewhere.
    /// </summary>
    [Serializable]
    public sealed class ExtractionOwnershipLedger
    {
        public List<ExtractionOwnershipEntry> Entries = new List<ExtractionOwnershipEntry>();

        /// <summary>
        /// Fails on an empty id or one already present, without changing the existing entry;
        /// TryMove is how an existing entry changes place.
        /// </summary>
        public bool Register(string itemInstanceId, ExtractionInventoryContainerType container, string locationSubtype = null, string locationId = null)
        {
            if (string.IsNullOrEmpty(itemInstanceId) || Find(itemInstanceId) != null)
            {
                return false;
            }

            Entries.Add(new ExtractionOwnershipEntry
            {
                ItemInstanceId = itemInstanceId,
                Container = container,
                LocationSubtype = locationSubtype,
                LocationId = locationId
            });
            return true;
        }

        /// <summary>
        /// Because alias names share values, expecting Equipped matches an entry stored as
        /// Equipment or RaidEquipment.
        /// </summary>
        public bool TryMove(string itemInstanceId, ExtractionInventoryContainerType expectedContainer, ExtractionInventoryContainerType targetContainer, string locationSubtype = null, string locationId = null)
        {
            ExtractionOwnershipEntry entry = Find(itemInstanceId);
            // The expected-container check makes a stale move fail: an item already moved
            // elsewhere is left untouched.
            if (entry == null || entry.Container != expectedContainer)
            {
                return false;
            }

            entry.Container = targetContainer;
            // The subtype and location id are always overwritten, so leaving them out clears any
            // previous slot or sub-location.
            entry.LocationSubtype = locationSubtype;
            entry.LocationId = locationId;
            return true;
        }

        public bool TryGetContainer(string itemInstanceId, out ExtractionInventoryContainerType container)
        {
            ExtractionOwnershipEntry entry = Find(itemInstanceId);
            // An unknown id returns false with the container set to default, which is Stash, so
            // callers must check the result before using it.
            container = entry?.Container ?? default;
            return entry != null;
        }

        public bool TryRemove(string itemInstanceId)
        {
            return Entries.RemoveAll(e => e != null && e.ItemInstanceId == itemInstanceId) > 0;
        }

        private ExtractionOwnershipEntry Find(string itemInstanceId)
        {
            return string.IsNullOrEmpty(itemInstanceId) ? null : Entries.Find(e => e != null && e.ItemInstanceId == itemInstanceId);
        }
    }
}
