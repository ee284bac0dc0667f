/*
 * Builds read-only view lists of equipment slots and raid container entries from the runtime
 * service's profile, for the inventory UI. Every query clears the caller's list first and returns
 * false when its inputs or the profile data are missing. A false result can leave the list empty
 * or, where the profile data is absent, untouched by any new entries. The search-entry view struct
 * strips definition and quantity from unrevealed entries and keeps search progress only for the
 * entry being searched.
 */
using System.Collections.Generic;

namespace DALROVO.Extraction
{
    /// <summary>Read-only presentation payload for one contextual loot-container entry.</summary>
    public readonly struct ExtractionContainerSearchEntryView
    {
        public readonly string EntryId;
        public readonly string DefinitionId;
        public readonly int Quantity;
        public readonly bool Revealed;
        public readonly bool Searching;
        public readonly float Progress01;

        /// <summary>
        /// Normalizes its inputs so hidden entries leak nothing. For example, (revealed false,
        /// searching true, progress 0.4) keeps progress 0.4 but has a null definition and quantity
        /// 0. Revealed true forces Searching to false and progress to 0.
        /// </summary>
        public ExtractionContainerSearchEntryView(string entryId, string definitionId, int quantity,
            bool revealed, bool searching, float progress01)
        {
            EntryId = entryId;
            DefinitionId = revealed ? definitionId : null;
            Quantity = revealed ? quantity : 0;
            Revealed = revealed;
            Searching = !revealed && searching;
            Progress01 = Searching ? progress01 : 0f;
        }
    }

    /// <summary>Read-only queries used when opening extraction equipment and loot UI.</summary>
    public static class ExtractionRaidInventoryViewQueries
    {
        /// <summary>
        /// The fixed slots reported, in this order. TryFindCompatibleSlot in the panel picks the
        /// first matching slot by this order.
        /// </summary>
        private static readonly string[] EquipmentSlotIds =
        {
            "weapon-primary", "weapon-secondary", "relic-1", "card-1", "card-2"
        };

        /// <summary>
        /// Returns false when there is no search view or loot manifest. Returns true with an empty
        /// list when the container has no entries. Entries that are null, have no id, or are
        /// already Extracted are skipped. Only an unrevealed entry whose reveal order equals the
        /// container's current reveal order, while a search is running, is marked as searching.
        /// </summary>
        public static bool TryGetContainerSearchEntryViews(
            ExtractionRuntimeService service, string containerId,
            List<ExtractionContainerSearchEntryView> results)
        {
            if (results == null) return false;
            results.Clear();
            if (service == null || !service.TryGetRaidContainerSearchView(containerId, out var search)) return false;
            var manifest = service.Profile?.ActiveRaid?.Content?.LootManifest;
            if (manifest == null || !manifest.TryGetContainer(containerId, out var container) || container == null) return false;
            if (container.Entries == null) return true;
            foreach (var entry in container.Entries)
                if (entry != null && !string.IsNullOrEmpty(entry.EntryId) &&
                    entry.State != ExtractionContainerLootEntryState.Extracted)
                {
                    var revealed = entry.State == ExtractionContainerLootEntryState.Revealed;
                    var searching = !revealed && search.Searching &&
                        entry.RevealOrder == container.SearchState?.CurrentRevealOrder;
                    results.Add(new ExtractionContainerSearchEntryView(entry.EntryId, revealed ? entry.DefinitionId : null,
                        revealed ? entry.Quantity : 0, revealed, searching,
                        searching ? search.CurrentEntryProgress01 : 0f));
                }
            return true;
        }

        /// <summary>
        /// On success the list always holds exactly five views, one per slot id, even for empty
        /// slots. During an active raid the raid inventory's equipment is read; otherwise the base
        /// profile's equipment is read. The definition id is an empty string when the slot is empty
        /// or its item is not in the profile. The receipt id comes from the first slot record with
        /// that id.
        /// </summary>
        public static bool TryGetCurrentEquipmentSlotViews(
            ExtractionRuntimeService service, List<ExtractionEquipmentSlotView> results)
        {
            if (results == null) return false;
            results.Clear();
            if (!ExtractionFeatureSwitch.Enabled || service == null) return false;
            var profile = service.Profile;
            if (profile == null) return false;
            var inRaid = profile.ActiveRaid != null;
            var equipment = inRaid ? profile.ActiveRaidInventory?.Equipment : profile.Equipment;
            if (equipment == null) return false;
            foreach (var slotId in EquipmentSlotIds)
            {
                equipment.TryGetItem(slotId, out var instanceId);
                var definitionId = !string.IsNullOrEmpty(instanceId)
                    && profile.Items.TryGet(instanceId, out var definition)
                    ? definition.DefinitionId
                    : string.Empty;
                string receiptId = null;
                if (equipment.Slots != null)
                    foreach (var slot in equipment.Slots)
                        if (slot != null && slot.SlotId == slotId) { receiptId = slot.EffectReceiptId; break; }
                results.Add(new ExtractionEquipmentSlotView(slotId, instanceId, definitionId,
                    receiptId, inRaid));
            }
            return true;
        }

        /// <summary>
        /// Same data as the current-equipment query, but it requires an active raid and clears the
        /// list when there is none.
        /// </summary>
        public static bool TryGetRaidEquipmentSlotViews(
            ExtractionRuntimeService service, List<ExtractionEquipmentSlotView> results)
        {
            if (service?.Profile?.ActiveRaid == null) { results?.Clear(); return false; }
            return TryGetCurrentEquipmentSlotViews(service, results);
        }

        /// <summary>
        /// Returns only Revealed entries that have an id, with their rarity. A null or empty
        /// container id fails immediately.
        /// </summary>
        public static bool TryGetRevealedContainerEntryViews(
            ExtractionRuntimeService service,
            string containerId,
            List<ExtractionContainerLootEntryView> results)
        {
            if (results == null) return false;
            results.Clear();
            if (!ExtractionFeatureSwitch.Enabled || service == null || string.IsNullOrEmpty(containerId)) return false;
            var manifest = service.Profile?.ActiveRaid?.Content?.LootManifest;
            if (manifest == null || !manifest.TryGetContainer(containerId, out var container)
                || container == null) return false;
            if (container.Entries != null)
            {
                foreach (var entry in container.Entries)
                {
                    if (entry == null || entry.State != ExtractionContainerLootEntryState.Revealed) continue;
                    if (!string.IsNullOrEmpty(entry.EntryId))
                        results.Add(new ExtractionContainerLootEntryView(
                            entry.EntryId, entry.DefinitionId, entry.Quantity, entry.Rarity));
                }
            }
            return true;
        }
    }
}
