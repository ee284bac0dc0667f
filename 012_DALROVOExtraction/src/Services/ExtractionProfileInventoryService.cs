/*
 * Checks that the item exists and that its recorded owner is the from container, lifts its
 * placement out of the source grid, then places it in the target grid and moves ownership. If
 * either step fails, it clears the target and restores the saved placement. A container with no
 * grid skips the placement step on that side.
 */
namespace DALROVO.Extraction
{
    /// <summary>
    /// Moves an item between two base containers: its ownership and its grid placement move
    /// together, or neither does.
    /// </summary>
    public static class ExtractionProfileInventoryService
    {
        public static bool TryMoveItem(
            ExtractionProfileSaveData profile,
            string itemInstanceId,
            ExtractionInventoryContainerType from,
            ExtractionInventoryContainerType to,
            ExtractionItemDefinition definition,
            int x,
            int y,
            bool rotated)
        {
            if (profile == null || definition == null || !profile.Items.TryGet(itemInstanceId, out ExtractionItemInstance item) ||
                !profile.Ownership.TryGetContainer(itemInstanceId, out ExtractionInventoryContainerType current) || current != from)
            {
                return false;
            }

            ExtractionItemGrid source = ExtractionProfileGrids.Find(profile, from);
            ExtractionItemGrid target = ExtractionProfileGrids.Find(profile, to);
            ExtractionItemPlacement old = null;
            // The old placement is taken out before placing, so when both containers share a grid
            // the item's own cells are free to be used again.
            if (source != null && source.TryGetPlacement(itemInstanceId, out old))
            {
                source.TryRemove(itemInstanceId);
            }

            if ((target == null || target.TryPlace(item, definition, x, y, rotated)) &&
                profile.Ownership.TryMove(itemInstanceId, from, to))
            {
                return true;
            }

            // TryRemove on the target undoes a placement that succeeded before the ownership move
            // failed. Adding the saved placement object back returns the item to its exact former
            // cells without a new TryPlace.
            target?.TryRemove(itemInstanceId);
            if (old != null)
            {
                source.Placements.Add(old);
            }

            return false;
        }
    }
}
