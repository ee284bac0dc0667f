using System;
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>
    /// Sells an item for a proceeds item: the sold stack (from one of the given containers, and
    /// sellable) leaves the profile, and half its value, at least one, is granted as a new
    /// proceeds stack at the given cell. baseValue is the sold stack's full value.
    /// </summary>
    public static class ExtractionSellTransactionService
    {
        public static bool TrySellItem(
            ExtractionProfileSaveData profile,
            string itemInstanceId,
            List<ExtractionInventoryContainerType> sourceContainers,
            IExtractionItemCatalog catalog,
            string proceedsItemDefinitionId,
            string grantedProceedsInstanceId,
            ExtractionInventoryContainerType proceedsTargetContainer,
            int x,
            int y,
            bool rotated,
            out int baseValue)
        {
            baseValue = 0;
            if (profile == null || catalog == null || sourceContainers == null || string.IsNullOrEmpty(grantedProceedsInstanceId))
            {
                return false;
            }

            profile.EnsureInitialized();
            if (!profile.Items.TryGet(itemInstanceId, out ExtractionItemInstance item) ||
                !profile.Ownership.TryGetContainer(itemInstanceId, out ExtractionInventoryContainerType container) ||
                !sourceContainers.Contains(container) ||
                !catalog.TryGetItemDefinition(item.DefinitionId, out ExtractionItemDefinition definition) ||
                !ExtractionItemActionPolicyService.CanSell(definition, item) ||
                !catalog.TryGetItemDefinition(proceedsItemDefinitionId, out ExtractionItemDefinition proceedsDefinition))
            {
                return false;
            }

            baseValue = (int)Math.Min(int.MaxValue, (long)Math.Max(0, definition.Value) * Math.Max(0, item.Quantity));
            int proceeds = Math.Max(1, baseValue / 2);
            if (baseValue <= 0 || proceeds > proceedsDefinition.MaxStack)
            {
                return false;
            }

            ExtractionProfileGrids.Remove(profile, itemInstanceId, container);
            var granted = new ExtractionItemInstance(grantedProceedsInstanceId, proceedsItemDefinitionId, proceeds, "MerchantSale", itemInstanceId);
            return ExtractionProfileGrids.TryAdd(profile, granted, proceedsDefinition, proceedsTargetContainer, x, y, rotated);
        }
    }
}
