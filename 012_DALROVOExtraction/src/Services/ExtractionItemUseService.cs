namespace DALROVO.Extraction
{
    /// <summary>
    /// Pays for using an item: a consumable loses one from its stack, a tool one durability; an
    /// item used up leaves the profile (and its grid, the staged raid inventory's in a raid). The
    /// use receipt is recorded, so a replayed use is reported and not paid again.
    /// </summary>
    public static class ExtractionItemUseService
    {
        public static bool TryConsumeForUse(
            ExtractionProfileSaveData profile,
            ExtractionRaidInventoryState raidInventory,
            IExtractionItemCatalog catalog,
            string itemInstanceId,
            string useReceiptId,
            out string definitionId,
            out ExtractionItemUseResult result)
        {
            definitionId = null;
            result = ExtractionItemUseResult.PreconditionFail;
            if (profile == null || catalog == null || string.IsNullOrEmpty(useReceiptId))
            {
                return false;
            }

            profile.EnsureInitialized();
            if (profile.ItemActionReceiptIds.Contains(useReceiptId))
            {
                result = ExtractionItemUseResult.Replay;
                return true;
            }

            if (!profile.Items.TryGet(itemInstanceId, out ExtractionItemInstance item) ||
                !profile.Ownership.TryGetContainer(itemInstanceId, out ExtractionInventoryContainerType container) ||
                !catalog.TryGetItemDefinition(item.DefinitionId, out ExtractionItemDefinition definition))
            {
                return false;
            }

            ExtractionItemActionPolicy policy = ExtractionItemActionPolicyService.GetPolicy(definition);
            if (!policy.CanUse || string.IsNullOrEmpty(policy.UseActionId))
            {
                result = ExtractionItemUseResult.NotUsable;
                return false;
            }

            bool usedUp = policy.ConsumptionType switch
            {
                ExtractionItemConsumptionType.ConsumesItem => --item.Quantity <= 0,
                ExtractionItemConsumptionType.DeductsDurability => --item.CurrentDurability <= 0,
                _ => false
            };
            if (usedUp)
            {
                ExtractionProfileGrids.Remove(profile, itemInstanceId, container, raidInventory);
            }

            profile.ItemActionReceiptIds.Add(useReceiptId);
            definitionId = item.DefinitionId;
            result = ExtractionItemUseResult.Used;
            return true;
        }
    }
}
