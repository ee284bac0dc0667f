/*
 * Builds a map from item id to owning container out of the ownership ledger, then checks the item
 * registry and every grid placement against that map. It stops at the first failure and puts a
 * message in error. Grids pairs each grid with the container types allowed in it, and a set of ids
 * already seen catches an item placed twice. CalculateWeight reads the same ledger, registry and
 * catalog but changes nothing.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Checks that every item is in exactly one place: each instance has one ownership entry and
    /// each entry an instance, every grid placement belongs to an item owned in a container that
    /// grid holds, and no item lies in two grids. Also weighs the items of chosen containers.
    /// </summary>
    public static class ExtractionItemLocationService
    {
        public static bool TryValidate(ExtractionProfileSaveData profile, out string error)
        {
            error = null;
            // Both lists must exist before any check runs, so a missing registry or ledger fails
            // at once instead of passing as empty.
            if (profile?.Items?.Entries == null || profile.Ownership?.Entries == null)
            {
                error = "Profile has no item registry or ownership ledger.";
                return false;
            }

            var owned = new Dictionary<string, ExtractionInventoryContainerType>();
            foreach (ExtractionOwnershipEntry entry in profile.Ownership.Entries)
            {
                // A null entry, an empty id, or an id already in the map all fail here, so the map
                // ends up holding each owned id exactly once.
                if (entry == null || string.IsNullOrEmpty(entry.ItemInstanceId) || owned.ContainsKey(entry.ItemInstanceId))
                {
                    error = $"Ownership entry '{entry?.ItemInstanceId}' is empty or repeated.";
                    return false;
                }

                // An entry whose id is not in the item registry fails, so every key in the map
                // names a registered item.
                if (!profile.Items.TryGet(entry.ItemInstanceId, out _))
                {
                    error = $"Ownership entry '{entry.ItemInstanceId}' has no item.";
                    return false;
                }

                owned[entry.ItemInstanceId] = entry.Container;
            }

            // This is the reverse check: every registered item needs a ledger entry, so together
            // with the loop above, items and entries match one to one.
            foreach (ExtractionItemInstance item in profile.Items.Entries)
            {
                if (item == null || !owned.ContainsKey(item.InstanceId))
                {
                    error = $"Item '{item?.InstanceId}' has no owner.";
                    return false;
                }
            }

            var placed = new HashSet<string>();
            foreach ((ExtractionItemGrid grid, ExtractionInventoryContainerType[] holders) in Grids(profile))
            {
                // A null grid, such as a raid grid when there is no active raid inventory, yields
                // no placements and so passes.
                foreach (ExtractionItemPlacement placement in grid?.Placements ?? new List<ExtractionItemPlacement>())
                {
                    // The owning container must be one of the grid's holders. An item owned as
                    // SecureContainer passes in either the profile's secure container or the raid
                    // secure container, while one owned as Stash fails in the carry grid.
                    if (placement == null || !owned.TryGetValue(placement.ItemInstanceId, out ExtractionInventoryContainerType holder) ||
                        Array.IndexOf(holders, holder) < 0)
                    {
                        error = $"Grid placement '{placement?.ItemInstanceId}' is not owned by its grid's container.";
                        return false;
                    }

                    // Add returns false for an id already seen, whether in an earlier grid or
                    // earlier in the same grid.
                    if (!placed.Add(placement.ItemInstanceId))
                    {
                        error = $"Item '{placement.ItemInstanceId}' lies in two grids.";
                        return false;
                    }
                }
            }

            return true;
        }

        public static int CalculateWeight(ExtractionProfileSaveData profile, IExtractionItemCatalog catalog, params ExtractionInventoryContainerType[] containers)
        {
            if (profile?.Ownership?.Entries == null || catalog == null || containers == null)
            {
                return 0;
            }

            // Repeated container types in the arguments collapse in the set, so no entry is
            // counted twice.
            var wanted = new HashSet<ExtractionInventoryContainerType>(containers);
            long total = 0;
            foreach (ExtractionOwnershipEntry entry in profile.Ownership.Entries)
            {
                if (entry != null && wanted.Contains(entry.Container) &&
                    profile.Items.TryGet(entry.ItemInstanceId, out ExtractionItemInstance item) &&
                    catalog.TryGetItemDefinition(item.DefinitionId, out ExtractionItemDefinition definition))
                {
                    // Negative weights or quantities count as zero, and the product is taken in
                    // long; a weight of 5 and a quantity of 3 add 15.
                    total += (long)Math.Max(0, definition.Weight) * Math.Max(0, item.Quantity);
                }
            }

            // The long total is clamped to int.MaxValue before the cast, so a very large sum
            // saturates instead of wrapping.
            return (int)Math.Min(int.MaxValue, total);
        }

        /// <summary>
        /// Each grid of the profile with the container types whose items may lie in it.
        /// </summary>
        private static IEnumerable<(ExtractionItemGrid, ExtractionInventoryContainerType[])> Grids(ExtractionProfileSaveData profile)
        {
            yield return (profile.Stash, new[] { ExtractionInventoryContainerType.Stash });
            yield return (profile.SecureContainer, new[] { ExtractionInventoryContainerType.SecureContainer });
            yield return (profile.RecoveryHolding, new[] { ExtractionInventoryContainerType.RecoveryHolding, ExtractionInventoryContainerType.PendingRecovery });
            yield return (profile.CarryGrid, new[] { ExtractionInventoryContainerType.Carry });
            yield return (profile.ActiveRaidInventory?.RaidBackpack, new[] { ExtractionInventoryContainerType.RaidBackpack });
            yield return (profile.ActiveRaidInventory?.SecureContainer, new[] { ExtractionInventoryContainerType.SecureContainer, ExtractionInventoryContainerType.RaidSecureContainer });
        }
    }
}
