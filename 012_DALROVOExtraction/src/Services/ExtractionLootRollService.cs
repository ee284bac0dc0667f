/*
 * Sums the positive weights, reduces the roll into that range, and walks the entries subtracting
 * weights until the remainder drops below zero. That entry becomes a new item instance, wrapped as
 * a pickup.
 */
namespace DALROVO.Extraction
{
    /// <summary>
    /// Rolls one entry of a loot table from a roll value: the value (taken modulo the total
    /// weight) walks the entries in order, so each entry wins in proportion to its weight.
    /// </summary>
    public static class ExtractionLootRollService
    {
        public static bool TryRollPickup(ExtractionLootTableDefinition table, IExtractionItemCatalog catalog, string itemInstanceId, int rollValue, out ExtractionLootPickup pickup)
        {
            pickup = null;
            if (table?.Entries == null || catalog == null || string.IsNullOrEmpty(itemInstanceId))
            {
                return false;
            }

            long total = 0;
            foreach (ExtractionLootTableEntry entry in table.Entries)
            {
                // Null entries and entries with zero or negative weight add nothing, and the walk
                // below skips them too.
                total += entry != null && entry.Weight > 0 ? entry.Weight : 0;
            }

            if (total <= 0)
            {
                return false;
            }

            // The double modulo keeps negative rolls in range. With weights 3 and 1 the total is
            // 4; a roll of -5 gives 3, which passes the first entry (3-3=0) and picks the second
            // (0-1=-1).
            long roll = ((rollValue % total) + total) % total;
            foreach (ExtractionLootTableEntry entry in table.Entries)
            {
                if (entry == null || entry.Weight <= 0)
                {
                    continue;
                }

                roll -= entry.Weight;
                if (roll >= 0)
                {
                    continue;
                }

                // An entry whose definition is missing ends the roll with false; later entries are
                // not tried.
                if (!catalog.TryGetItemDefinition(entry.DefinitionId, out ExtractionItemDefinition definition))
                {
                    return false;
                }

                var item = new ExtractionItemInstance(itemInstanceId, entry.DefinitionId, entry.Quantity, "LootRoll", table.TableId);
                ExtractionItemActionPolicyService.ApplyDefinitionPolicyToInstance(definition, item);
                pickup = new ExtractionLootPickup(item, definition, entry.CanEnterSecureContainer);
                return pickup.IsValid;
            }

            return false;
        }
    }
}
