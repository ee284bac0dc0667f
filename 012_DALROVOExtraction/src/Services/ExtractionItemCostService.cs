/*
 * Paying costs is a check followed by a take. HasEnoughItems sums the needs per definition and
 * compares them with the quantities Stacks finds. Only then does TryConsumeCosts take from stacks,
 * logging each take in a receipt. RestoreCosts reads that receipt to add quantities back to partly
 * used stacks and to register removed stacks again with their ownership and placement. Stacks
 * yields ownership and item pairs from a snapshot of the ownership entries, filtered by allowed
 * container, definition and positive quantity.
 */
using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Counts and pays item costs from chosen containers. Stacks are taken in ownership order; a
    /// stack used up is removed from the profile, its ownership and its grid.
    /// </summary>
    public static class ExtractionItemCostService
    {
        public static int GetAvailableQuantity(ExtractionProfileSaveData profile, string definitionId, IEnumerable<ExtractionInventoryContainerType> containers)
        {
            long total = 0;
            // Quantities are summed in a long so many large stacks cannot overflow the count.
            foreach ((ExtractionOwnershipEntry _, ExtractionItemInstance item) in Stacks(profile, definitionId, containers))
            {
                total += Math.Max(0, item.Quantity);
            }

            // The sum is clamped, so two stacks of int.MaxValue report int.MaxValue.
            return (int)Math.Min(int.MaxValue, total);
        }

        public static bool HasEnoughItems(ExtractionProfileSaveData profile, List<ExtractionItemCost> costs, IEnumerable<ExtractionInventoryContainerType> containers)
        {
            if (profile == null || costs == null)
            {
                return false;
            }

            // Needs are summed per definition: two costs of 3 and 4 for the same item require 7 in
            // total.
            var needed = new Dictionary<string, long>();
            foreach (ExtractionItemCost cost in costs)
            {
                // A single null or invalid cost fails the whole check.
                if (cost == null || !cost.IsValid)
                {
                    return false;
                }

                needed.TryGetValue(cost.ItemDefinitionId, out long sum);
                needed[cost.ItemDefinitionId] = sum + cost.Quantity;
            }

            // The containers are copied once because GetAvailableQuantity enumerates them again
            // for each definition.
            var sources = new List<ExtractionInventoryContainerType>(containers ?? Array.Empty<ExtractionInventoryContainerType>());
            foreach (KeyValuePair<string, long> need in needed)
            {
                if (GetAvailableQuantity(profile, need.Key, sources) < need.Value)
                {
                    return false;
                }
            }

            return true;
        }

        public static bool TryConsumeCosts(
            ExtractionProfileSaveData profile,
            List<ExtractionItemCost> costs,
            IEnumerable<ExtractionInventoryContainerType> containers,
            out ExtractionCostConsumptionReceipt receipt)
        {
            receipt = null;
            var sources = new List<ExtractionInventoryContainerType>(containers ?? Array.Empty<ExtractionInventoryContainerType>());
            // The full amount is checked before anything is taken, so an unaffordable cost list
            // changes nothing and leaves the receipt null.
            if (!HasEnoughItems(profile, costs, sources))
            {
                return false;
            }

            receipt = new ExtractionCostConsumptionReceipt();
            foreach (ExtractionItemCost cost in costs)
            {
                // Each cost entry walks the stacks again and sees the quantities already lowered
                // by earlier entries.
                int remaining = cost.Quantity;
                foreach ((ExtractionOwnershipEntry ownership, ExtractionItemInstance item) in Stacks(profile, cost.ItemDefinitionId, sources))
                {
                    if (remaining <= 0)
                    {
                        break;
                    }

                    // Needing 5 from stacks of 3 and 4 takes all 3, which removes that stack, then
                    // 2, which leaves 2.
                    int taken = Math.Min(remaining, item.Quantity);
                    var entry = new ExtractionCostConsumptionReceipt.Entry { ItemInstanceId = item.InstanceId, Quantity = taken };
                    remaining -= taken;
                    item.Quantity -= taken;
                    if (item.Quantity <= 0)
                    {
                        // The whole stack was taken here, so the quantity is set back to the
                        // amount taken. The removed item kept in the receipt then holds its full
                        // quantity for RestoreCosts.
                        item.Quantity = taken;
                        entry.RemovedItem = item;
                        entry.RemovedOwnership = ownership;
                        // The grid is found from the stack's owning container. A placement is
                        // recorded and removed only when that grid exists and holds the item.
                        ExtractionItemGrid grid = ExtractionProfileGrids.Find(profile, ownership.Container);
                        if (grid != null && grid.TryGetPlacement(item.InstanceId, out ExtractionItemPlacement placement))
                        {
                            entry.RemovedPlacement = placement;
                            grid.TryRemove(item.InstanceId);
                        }

                        // Used-up stacks leave the item registry and ownership. Partly used stacks
                        // stay with a lower quantity.
                        profile.Items.TryRemove(item.InstanceId);
                        profile.Ownership.TryRemove(item.InstanceId);
                    }

                    // Every take, partial or whole, gets its own receipt entry.
                    receipt.Entries.Add(entry);
                }
            }

            return true;
        }

        /// <summary>
        /// Gives back what the receipt took; removed stacks return to their place, or to a free
        /// slot of the same grid when that place is taken.
        /// </summary>
        public static void RestoreCosts(ExtractionProfileSaveData profile, ExtractionCostConsumptionReceipt receipt, IExtractionItemCatalog catalog)
        {
            if (profile == null || receipt == null)
            {
                return;
            }

            profile.EnsureInitialized();
            foreach (ExtractionCostConsumptionReceipt.Entry entry in receipt.Entries)
            {
                // For a partial take, the quantity is added back only if the stack still exists;
                // otherwise the entry is skipped.
                if (entry.RemovedItem == null)
                {
                    if (profile.Items.TryGet(entry.ItemInstanceId, out ExtractionItemInstance item))
                    {
                        item.Quantity += entry.Quantity;
                    }

                    continue;
                }

                // If registering the removed item fails, the entry is skipped without restoring
                // ownership or placement.
                if (!profile.Items.Register(entry.RemovedItem))
                {
                    continue;
                }

                ExtractionOwnershipEntry ownership = entry.RemovedOwnership;
                // Ownership is restored with the recorded container, subtype and location.
                profile.Ownership.Register(entry.ItemInstanceId, ownership.Container, ownership.LocationSubtype, ownership.LocationId);
                ExtractionItemGrid grid = ExtractionProfileGrids.Find(profile, ownership.Container);
                ExtractionItemPlacement old = entry.RemovedPlacement;
                // With no grid, no recorded placement, no catalog or no definition, the item comes
                // back owned but without a cell.
                if (grid == null || old == null || catalog == null || !catalog.TryGetItemDefinition(entry.RemovedItem.DefinitionId, out ExtractionItemDefinition definition))
                {
                    continue;
                }

                // The original cell and rotation are tried first, then any free cell. If neither
                // fits, the item stays owned but unplaced.
                if (!grid.TryPlace(entry.RemovedItem, definition, old.X, old.Y, old.Rotated) &&
                    grid.TryFindFreeSlotWithRotation(definition.Width, definition.Height, definition.CanRotate, out int x, out int y, out bool rotated))
                {
                    grid.TryPlace(entry.RemovedItem, definition, x, y, rotated);
                }
            }
        }

        private static IEnumerable<(ExtractionOwnershipEntry, ExtractionItemInstance)> Stacks(ExtractionProfileSaveData profile, string definitionId, IEnumerable<ExtractionInventoryContainerType> containers)
        {
            // Any missing part yields nothing, so available quantity counts as 0 and costs cannot
            // be paid.
            if (profile?.Ownership?.Entries == null || profile.Items == null || containers == null || string.IsNullOrEmpty(definitionId))
            {
                yield break;
            }

            var allowed = new HashSet<ExtractionInventoryContainerType>(containers);
            // Iterating over a copy of the entries lets TryConsumeCosts remove ownership entries
            // while the walk is still going on.
            foreach (ExtractionOwnershipEntry ownership in profile.Ownership.Entries.ToArray())
            {
                if (ownership != null && allowed.Contains(ownership.Container) &&
                    profile.Items.TryGet(ownership.ItemInstanceId, out ExtractionItemInstance item) &&
                    item.DefinitionId == definitionId && item.Quantity > 0)
                {
                    yield return (ownership, item);
                }
            }
        }
    }
}
