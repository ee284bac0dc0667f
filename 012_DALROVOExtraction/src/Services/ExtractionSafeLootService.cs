/*
 * Decides whether a safe yields a pickup: a required key must match, then the safe's loot table is
 * looked up in the config and rolled.
 */
namespace DALROVO.Extraction
{
    /// <summary>
    /// Rolls a safe's loot; a safe that needs a key opens only with that key.
    /// </summary>
    public static class ExtractionSafeLootService
    {
        public static bool TryRollSafeLoot(
            ExtractionSafeDefinition safe,
            ExtractionPlayableConfig config,
            IExtractionItemCatalog catalog,
            string keyItemDefinitionId,
            string itemInstanceId,
            int rollValue,
            out ExtractionLootPickup pickup)
        {
            pickup = null;
            // pickup stays null on every early failure. The checks short-circuit left to right, so
            // the table lookup and roll run only after the null and key checks pass; a safe
            // needing no key accepts any key id, even null.
            return safe != null && config != null &&
                   (!safe.RequiresKey || keyItemDefinitionId == safe.RequiredKeyItemDefinitionId) &&
                   config.TryGetLootTable(safe.LootTableId, out ExtractionLootTableDefinition table) &&
                   ExtractionLootRollService.TryRollPickup(table, catalog, itemInstanceId, rollValue, out pickup);
        }
    }
}
