/*
 * Looks up the encounter's loot table in the config and hands it, with the catalog, instance id
 * and roll value, to ExtractionLootRollService.TryRollPickup. A null encounter or config, or an
 * unknown table id, gives false with a null pickup.
 */
namespace DALROVO.Extraction
{
    /// <summary>
    /// Rolls what a defeated hostile explorer drops from its loot table.
    /// </summary>
    public static class ExtractionHostileExplorerLootService
    {
        public static bool TryRollExplorerLoot(
            ExtractionHostileExplorerDefinition encounter,
            ExtractionPlayableConfig config,
            IExtractionItemCatalog catalog,
            string itemInstanceId,
            int rollValue,
            out ExtractionLootPickup pickup)
        {
            pickup = null;
            return encounter != null && config != null &&
                   config.TryGetLootTable(encounter.LootTableId, out ExtractionLootTableDefinition table) &&
                   ExtractionLootRollService.TryRollPickup(table, catalog, itemInstanceId, rollValue, out pickup);
        }
    }
}
