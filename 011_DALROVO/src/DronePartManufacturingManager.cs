using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Manufactures drone parts from blueprints: a blueprint placed in a slot progresses with
    /// wall-clock time plus granted acceleration seconds, and once it reaches its
    /// DroneBlueprintDataSO.RequiredSeconds it can be completed into a rolled part.
    /// </summary>
    public static class DronePartManufacturingManager
    {
        public static bool StartManufacturing(string slotId, string blueprintId)
        {
            DroneConfig config = POBAssets.DroneConfig;
            if (config == null || string.IsNullOrWhiteSpace(slotId) || string.IsNullOrWhiteSpace(blueprintId))
                return false;

            DroneStableSaveData profile = DroneSelectionManager.LoadProfile();
            NormalizeManufacturingState(profile);
            DroneBlueprintSaveData blueprint = profile.Blueprints.FirstOrDefault(item => item.BlueprintId == blueprintId);
            // The slot must be empty, and a blueprint can sit in only one slot.
            if (blueprint == null || !config.TryGetBlueprint(blueprint.BlueprintDataId, out _)
                || profile.IncubationSlots.Any(slot => slot.SlotId == slotId || slot.BlueprintId == blueprintId))
                return false;

            profile.IncubationSlots.Add(new DroneIncubationSlotSaveData
            {
                SlotId = slotId,
                BlueprintId = blueprintId,
                StartedAtUtcTicks = DateTime.UtcNow.Ticks
            });
            DroneSelectionManager.SaveProfile(profile);
            return true;
        }

        public static DroneIncubationSlotView GetSlotView(string slotId)
        {
            return GetSlotView(DroneSelectionManager.LoadProfile(), POBAssets.DroneConfig, slotId, DateTime.UtcNow.Ticks);
        }

        /// <summary>
        /// Progress counts the progress the blueprint kept, the time since the slot started and the
        /// acceleration granted, against the blueprint's required seconds. An unknown blueprint
        /// data id gives a valid view that never completes.
        /// </summary>
        public static DroneIncubationSlotView GetSlotView(DroneStableSaveData profile, DroneConfig config, string slotId, long nowTicks)
        {
            DroneIncubationSlotSaveData slot = profile?.IncubationSlots?.FirstOrDefault(item => item != null && item.SlotId == slotId);
            DroneBlueprintSaveData blueprint = slot == null
                ? null
                : profile.Blueprints?.FirstOrDefault(item => item != null && item.BlueprintId == slot.BlueprintId);
            if (blueprint == null)
                return default;

            if (config == null || !config.TryGetBlueprint(blueprint.BlueprintDataId, out DroneBlueprintDataSO data))
                return new DroneIncubationSlotView(slot, blueprint, 0f, float.PositiveInfinity);

            float required = Mathf.Max(1, data.RequiredSeconds);
            double elapsed = Math.Max(0d, TimeSpan.FromTicks(nowTicks - slot.StartedAtUtcTicks).TotalSeconds);
            double done = Mathf.Clamp01(blueprint.Progress) * required + elapsed + Math.Max(0, slot.AccelerationSeconds);
            float progress = Mathf.Clamp01((float)(done / required));
            return new DroneIncubationSlotView(slot, blueprint, progress, (float)Math.Max(0d, required - done));
        }

        /// <summary>
        /// Fills missing collections and drops null slots, slots whose blueprint the profile no
        /// longer owns, and repeated slot ids or blueprints (the first one stays). True when
        /// anything changed.
        /// </summary>
        public static bool NormalizeManufacturingState(DroneStableSaveData profile)
        {
            if (profile == null)
                return false;

            bool changed = false;
            if (profile.Blueprints == null)
            {
                profile.Blueprints = new List<DroneBlueprintSaveData>();
                changed = true;
            }

            if (profile.IncubationSlots == null)
            {
                profile.IncubationSlots = new List<DroneIncubationSlotSaveData>();
                changed = true;
            }

            changed |= profile.Blueprints.RemoveAll(item => item == null || string.IsNullOrWhiteSpace(item.BlueprintId)) > 0;
            var slotIds = new HashSet<string>(StringComparer.Ordinal);
            var blueprintIds = new HashSet<string>(StringComparer.Ordinal);
            changed |= profile.IncubationSlots.RemoveAll(slot =>
                slot == null
                || string.IsNullOrWhiteSpace(slot.SlotId)
                || !profile.Blueprints.Any(item => item.BlueprintId == slot.BlueprintId)
                || !slotIds.Add(slot.SlotId)
                || !blueprintIds.Add(slot.BlueprintId)) > 0;
            return changed;
        }

        /// <summary>
        /// Adds the seconds to every occupied slot; returns how many slots were accelerated. The
        /// caller saves the profile.
        /// </summary>
        public static int AddAccelerationSeconds(DroneStableSaveData profile, int seconds)
        {
            if (profile == null || seconds <= 0)
                return 0;

            NormalizeManufacturingState(profile);
            foreach (DroneIncubationSlotSaveData slot in profile.IncubationSlots)
                slot.AccelerationSeconds = (int)Math.Min(int.MaxValue, (long)slot.AccelerationSeconds + seconds);
            return profile.IncubationSlots.Count;
        }

        /// <summary>
        /// Leaving a room accelerates every occupied slot by the seconds DroneConfig gives that room
        /// type.
        /// </summary>
        public static void AddRoomAcceleration(RoomType roomType)
        {
            DroneConfig config = POBAssets.DroneConfig;
            int seconds = config == null ? 0 : config.GetIncubationAccelerationSeconds(roomType);
            if (seconds <= 0)
                return;

            DroneStableSaveData profile = DroneSelectionManager.LoadProfile();
            if (AddAccelerationSeconds(profile, seconds) > 0)
                DroneSelectionManager.SaveProfile(profile);
        }

        /// <summary>
        /// Completes a finished slot: the blueprint is used up and a part is rolled from its
        /// candidate parts, quality range and affixes, then added to the inventory and saved.
        /// </summary>
        public static bool TryCompleteManufacturing(string slotId, out DronePartInstanceSaveData part)
        {
            part = null;
            DroneConfig config = POBAssets.DroneConfig;
            DroneStableSaveData profile = DroneSelectionManager.LoadProfile();
            DroneIncubationSlotView view = GetSlotView(profile, config, slotId, DateTime.UtcNow.Ticks);
            if (!view.IsComplete || !config.TryGetBlueprint(view.Blueprint.BlueprintDataId, out DroneBlueprintDataSO data))
                return false;

            List<string> parts = data.CandidatePartIds?.Where(id => config.TryGetPart(id, out _)).ToList();
            if (parts == null || parts.Count == 0)
                return false;

            List<string> affixes = data.CandidateAffixIds?.Where(id => config.TryGetPartAffix(id, out _)).Distinct().ToList()
                                   ?? new List<string>();
            int affixCount = Mathf.Min(affixes.Count, UnityEngine.Random.Range(data.AffixRollCountMin, Mathf.Max(data.AffixRollCountMin, data.AffixRollCountMax) + 1));
            var rolledAffixes = new List<string>(affixCount);
            for (int i = 0; i < affixCount; i++)
            {
                int index = UnityEngine.Random.Range(0, affixes.Count);
                rolledAffixes.Add(affixes[index]);
                affixes.RemoveAt(index);
            }

            part = new DronePartInstanceSaveData
            {
                PartInstanceId = Guid.NewGuid().ToString("N"),
                PartDataId = parts[UnityEngine.Random.Range(0, parts.Count)],
                Quality = UnityEngine.Random.Range(data.QualityMin, Mathf.Max(data.QualityMin, data.QualityMax) + 1),
                Affixes = rolledAffixes
            };
            profile.PartInventory.Add(part);
            profile.IncubationSlots.Remove(view.Slot);
            profile.Blueprints.Remove(view.Blueprint);
            DroneSelectionManager.SaveProfile(profile);
            return true;
        }
    }
}
