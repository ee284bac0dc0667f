/*
 * Console commands for the drone part manufacturing lab: granting blueprints, starting a blueprint
 * in a manufacturing slot, listing blueprints and slots, adding acceleration time, and completing
 * a slot. State lives in the drone profile from DroneSelectionManager. The list and accelerate
 * commands load, change and save that profile themselves. Start and complete go through
 * DronePartManufacturingManager's slot-id overloads. Blueprints are tied to slots by matching
 * BlueprintId, and that link decides which blueprints count as free and where progress is read
 * from.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QFSW.QC;
using UnityEngine;

namespace DALROVO
{
    internal static class DroneIncubationConsoleCommands
    {
        [Command("pob-drone-manufacturing-lab-grant-blueprint")]
        private static void GrantBlueprint(
            [DroneBlueprintName]
            string blueprintId = "DroneBlueprint_Basic",
            int count = 1)
        {
            // The log reports how many blueprint records came back, which can differ from the
            // requested count.
            IReadOnlyList<DroneBlueprintSaveData> granted =
                DroneBlueprintEconomyManager.GrantBlueprintReward(
                    blueprintId,
                    count,
                    DroneBlueprintRewardSource.Console);
            Debug.Log($"[Drone Manufacturing] Granted part blueprintData={blueprintId}, count={granted.Count}");
        }

        [Command("pob-drone-manufacturing-lab-start")]
        private static void StartManufacturing(
            [POBConsoleId(POBConsoleIdKind.DroneManufacturingSlot)]
            string slotId = "slot_0",
            int blueprintIndex = 0)
        {
            var profile = DroneSelectionManager.LoadProfile();
            // Free blueprints are the non-null ones whose BlueprintId is not held by any non-null
            // slot, ordered by BlueprintDataId and then BlueprintId. For example, A(data X),
            // B(data W) and C (already in a slot) give [B, A], so index 0 starts B.
            var availableBlueprints = profile.Blueprints
                .Where(blueprint => blueprint != null
                    && !profile.IncubationSlots.Any(slot =>
                        slot != null && slot.BlueprintId == blueprint.BlueprintId))
                .OrderBy(blueprint => blueprint.BlueprintDataId)
                .ThenBy(blueprint => blueprint.BlueprintId)
                .ToList();

            // This also covers the case where no blueprint is free: the count is 0 and every index
            // is rejected.
            if (blueprintIndex < 0 || blueprintIndex >= availableBlueprints.Count)
            {
                Debug.LogWarning(
                    $"[Drone Manufacturing] Blueprint index out of range: {blueprintIndex}, available={availableBlueprints.Count}");
                return;
            }

            // The index counts only free blueprints in the sorted order above. It can therefore
            // differ from the blueprintIndex printed by the list command, which follows the
            // profile's stored order.
            DroneBlueprintSaveData selectedBlueprint = availableBlueprints[blueprintIndex];
            if (!DronePartManufacturingManager.StartManufacturing(
                    slotId,
                    selectedBlueprint.BlueprintId))
            {
                Debug.LogWarning(
                    $"[Drone Manufacturing] Cannot start slot={slotId}, blueprint={selectedBlueprint.BlueprintId}, blueprintData={selectedBlueprint.BlueprintDataId}");
                return;
            }

            // The slot view is read back after a successful start only to log the initial progress
            // and completion state.
            var slot = DronePartManufacturingManager.GetSlotView(slotId);
            Debug.Log($"[Drone Manufacturing] Started slot={slotId}, blueprint={selectedBlueprint.BlueprintId}, blueprintData={selectedBlueprint.BlueprintDataId}, progress={slot.Progress:P0}, complete={slot.IsComplete}");
        }

        [Command("pob-drone-manufacturing-lab-list")]
        private static void ListManufacturing()
        {
            var config = POBAssets.DroneConfig;
            if (!config)
            {
                Debug.LogWarning("[Drone Manufacturing] DroneConfig is not loaded.");
                return;
            }

            var profile = DroneSelectionManager.LoadProfile();
            // The profile is saved only when normalization reports a change.
            if (DronePartManufacturingManager.NormalizeManufacturingState(profile))
            {
                DroneSelectionManager.SaveProfile(profile);
            }

            var sb = new StringBuilder();
            sb.AppendLine("=== Drone Part Manufacturing ===");
            // One UTC tick timestamp is shared by every slot view below, so all reported progress
            // values are measured at the same instant.
            long now = System.DateTime.UtcNow.Ticks;
            for (int i = 0; i < profile.Blueprints.Count; i++)
            {
                var blueprint = profile.Blueprints[i];
                var slot = profile.IncubationSlots.FirstOrDefault(item =>
                    item != null && item.BlueprintId == blueprint.BlueprintId);
                // A blueprint sitting in a slot reports the slot's live progress. A blueprint not
                // in any slot reports the progress stored on the blueprint record.
                float progress = slot != null
                    ? DronePartManufacturingManager.GetSlotView(
                        profile,
                        config,
                        slot.SlotId,
                        now).Progress
                    : blueprint.Progress;
                sb.AppendLine($"blueprintIndex={i} | blueprint={blueprint.BlueprintId} | blueprintData={blueprint.BlueprintDataId} | manufacturingSlot={slot?.SlotId ?? string.Empty} | progress={progress:P0}");
            }

            foreach (var item in profile.IncubationSlots)
            {
                if (item == null)
                {
                    continue;
                }

                var view = DronePartManufacturingManager.GetSlotView(
                    profile,
                    config,
                    item.SlotId,
                    now);
                // remainingSeconds is formatted with no decimals, so 12.6 prints as 13.
                sb.AppendLine($"slot={item.SlotId} | blueprint={item.BlueprintId} | progress={view.Progress:P0} | complete={view.IsComplete} | remainingSeconds={view.RemainingSeconds:0}");
            }

            Debug.Log(sb.ToString());
        }

        [Command("pob-drone-manufacturing-lab-accelerate")]
        private static void AccelerateManufacturing(int seconds = 3600)
        {
            var profile = DroneSelectionManager.LoadProfile();
            // The acceleration is applied to the profile loaded just above and returns how many
            // slots it touched.
            int acceleratedSlots =
                DronePartManufacturingManager.AddAccelerationSeconds(profile, seconds);
            // When no slot was accelerated, the loaded profile is not saved, so nothing from this
            // call persists.
            if (acceleratedSlots <= 0)
            {
                Debug.LogWarning(
                    $"[Drone Manufacturing] No active manufacturing slots accelerated. seconds={seconds}");
                return;
            }

            DroneSelectionManager.SaveProfile(profile);
            Debug.Log($"[Drone Manufacturing] Accelerated slots={acceleratedSlots}, seconds={seconds}");
        }

        [Command("pob-drone-manufacturing-lab-complete")]
        private static void CompleteManufacturing(
            [POBConsoleId(POBConsoleIdKind.DroneManufacturingSlot)]
            string slotId = "slot_0")
        {
            if (!DronePartManufacturingManager.TryCompleteManufacturing(
                    slotId,
                    out DronePartInstanceSaveData part))
            {
                // On failure the slot view is read again so the warning can show how far the slot
                // has progressed.
                var slot = DronePartManufacturingManager.GetSlotView(slotId);
                Debug.LogWarning(
                    $"[Drone Manufacturing] Cannot complete slot={slotId}, progress={slot.Progress:P0}, complete={slot.IsComplete}");
                return;
            }

            // A null affix list is reported as 0 affixes.
            Debug.Log($"[Drone Manufacturing] Completed slot={slotId}, part={part.PartInstanceId}, data={part.PartDataId}, quality={part.Quality}, affixes={part.Affixes?.Count ?? 0}");
        }
    }
}
