/*
 * Detaches the item's placement from the source grid first, then asks the ownership ledger to move
 * the item. If the move is refused, the placement is put back, so grid and ledger stay as they
 * were.
 */
namespace DALROVO.Extraction
{
    /// <summary>
    /// Moves an item's ownership from one place to another, lifting it out of the source grid
    /// (when given); the placement it had is handed back.
    /// </summary>
    public static class ExtractionItemTransactionService
    {
        public static bool TryMoveItem(
            string itemInstanceId,
            ExtractionInventoryContainerType from,
            ExtractionInventoryContainerType to,
            string locationSubtype,
            string locationId,
            string receiptId,
            IExtractionItemCatalog catalog,
            ExtractionProfileSaveData profile,
            ExtractionItemGrid sourceGrid,
            out ExtractionItemPlacement removedPlacement)
        {
            removedPlacement = null;
            if (profile == null || string.IsNullOrEmpty(receiptId) || !profile.Items.TryGet(itemInstanceId, out _))
            {
                return false;
            }

            // removedPlacement is set only when the grid actually held the item; a null grid or an
            // absent placement leaves it null.
            if (sourceGrid != null && sourceGrid.TryGetPlacement(itemInstanceId, out removedPlacement))
            {
                sourceGrid.TryRemove(itemInstanceId);
            }

            if (profile.Ownership.TryMove(itemInstanceId, from, to, locationSubtype, locationId))
            {
                return true;
            }

            if (removedPlacement != null)
            {
                // The saved placement is added back directly, restoring the grid to its state
                // before the call.
                sourceGrid.Placements.Add(removedPlacement);
                // Cleared so that a failed move never reports a placement the caller should act
                // on.
                removedPlacement = null;
            }

            return false;
        }
    }
}
