using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DALROVO;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class DroneTests
    {
        private static T Set<T>(T target, string property, object value)
        {
            typeof(T).GetField("<" + property + ">k__BackingField", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(target, value);
            return target;
        }

        private static T Data<T>(string id) where T : ScriptableObject => Set(ScriptableObject.CreateInstance<T>(), "Id", id);

        private static void ExitRoom() =>
            ((Action)typeof(POBSceneManager).GetField("OnExitRoom", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null))?.Invoke();

        private static void WithDrones(Action<DroneConfig> test)
        {
            EngineLoop.Reset();
            var previous = Environment.GetEnvironmentVariable("GAME_DATA_PATH");
            var folder = Path.Combine(Path.GetTempPath(), "drones-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("GAME_DATA_PATH", folder);
            var config = ScriptableObject.CreateInstance<DroneConfig>();
            config.InitializeCurrent();
            try
            {
                test(config);
            }
            finally
            {
                DroneSelectionManager.ClearSelection();
                typeof(ConfigInitSingleton<DroneConfig>).GetProperty("Current").SetValue(null, null);
                Environment.SetEnvironmentVariable("GAME_DATA_PATH", previous);
                EngineLoop.Reset();
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ABlueprintInTheLabBecomesAPartAsRoomsAreLeft() => WithDrones(config =>
        {
            var blueprint = Set(Data<DroneBlueprintDataSO>("scope"), "RequiredSeconds", 1000);
            blueprint.CandidatePartIds.Add("laser");
            Set(blueprint, "QualityMin", 3);
            Set(blueprint, "QualityMax", 3);
            config.PartList.Add(Data<DroneModDataSO>("laser"));
            config.BlueprintList.Add(blueprint);
            config.RebuildLookupDictionaries();
            config.IncubationRoomAccelerationEntries.Insert(0, new DroneIncubationRoomAccelerationEntry(POBSceneManager.CurrentRoomType, 600));
            var bridge = new GameObject("Lab").AddComponent<DroneIncubationProgressBridge>();
            const string slot = DroneIncubationConfig.ManufacturingSlotId;

            Assert.Empty(DroneBlueprintEconomyManager.GrantBlueprintReward("unknown", 1, DroneBlueprintRewardSource.Console));
            var granted = DroneBlueprintEconomyManager.GrantBlueprintReward("scope", 2, DroneBlueprintRewardSource.Console);
            Assert.True(DronePartManufacturingManager.StartManufacturing(slot, granted[0].BlueprintId));
            Assert.False(DronePartManufacturingManager.StartManufacturing(slot, granted[1].BlueprintId));
            Assert.False(DronePartManufacturingManager.StartManufacturing("slot_1", granted[0].BlueprintId));
            Assert.False(DronePartManufacturingManager.TryCompleteManufacturing(slot, out _));

            ExitRoom();
            Assert.InRange(DronePartManufacturingManager.GetSlotView(slot).RemainingSeconds, 390f, 400f);
            bridge.enabled = false;
            ExitRoom();
            bridge.enabled = true;
            Assert.InRange(DronePartManufacturingManager.GetSlotView(slot).Progress, 0.6f, 0.61f);
            ExitRoom();
            Assert.True(DronePartManufacturingManager.GetSlotView(slot).IsComplete);

            Assert.True(DronePartManufacturingManager.TryCompleteManufacturing(slot, out var part));
            Assert.Equal(("laser", 3), (part.PartDataId, part.Quality));
            var profile = DroneSelectionManager.LoadProfile();
            Assert.Equal(granted[1].BlueprintId, Assert.Single(profile.Blueprints).BlueprintId);
            Assert.Equal(part.PartInstanceId, Assert.Single(profile.PartInventory).PartInstanceId);
            Assert.Empty(profile.IncubationSlots);
            Assert.False(DronePartManufacturingManager.GetSlotView(slot).IsValid);
        });

        private static DroneModSlotData Slot(DroneModDataSO allowed)
        {
            var slot = Set(new DroneModSlotData(), "SlotId", "gun");
            slot.AllowedMods.Add(allowed);
            return slot;
        }

        private static DroneDataSO Drone(DroneConfig config, string id, string unlockQuest = null)
        {
            var drone = Set(Data<DroneDataSO>(id), "UnlockRequirement", new DroneUnlockRequirement(unlockQuest));
            config.DroneList.Add(drone);
            return drone;
        }

        [Fact]
        public void APartSitsInOneSlotAtATimeAndAGoneDroneFallsBackToTheDefault() => WithDrones(config =>
        {
            var laser = Set(Data<DroneModDataSO>("laser"), "UnlockRequirement", new DroneUnlockRequirement());
            var scout = Drone(config, "scout");
            var guard = Drone(config, "guard");
            Drone(config, "titan", "quest.locked");
            scout.ModSlots.Add(Slot(laser));
            guard.ModSlots.Add(Slot(laser));
            config.PartList.Add(laser);
            Set(config, "SystemUnlockRequirement", new DroneUnlockRequirement());
            Set(config, "DefaultDroneId", "guard");
            config.RebuildLookupDictionaries();

            var profile = DroneSelectionManager.LoadProfile();
            Assert.Equal("guard", profile.SelectedDroneId);
            profile.PartInventory.Add(new DronePartInstanceSaveData { PartInstanceId = "p1", PartDataId = "laser", Quality = 1 });
            profile.PartInventory.Add(new DronePartInstanceSaveData { PartInstanceId = "p2", PartDataId = "laser", Quality = 4 });
            DroneSelectionManager.SaveProfile(profile);

            Assert.True(DronePartInventoryManager.TryEquipPart("scout", "gun", "p1"));
            Assert.False(DronePartInventoryManager.TryEquipPart("guard", "gun", "p1"));
            Assert.False(DronePartInventoryManager.TryEquipPart("scout", "wing", "p2"));
            Assert.False(DronePartInventoryManager.TryEquipPart("titan", "gun", "p2"));
            Assert.True(DronePartInventoryManager.TryEquipPart("scout", "gun", "p2"));
            profile = DroneSelectionManager.LoadProfile();
            Assert.Equal(new[] { "p2", "p1" }, DronePartInventoryManager.GetAvailablePartsForSlot(profile, config, "scout", scout.ModSlots[0]).Select(p => p.PartInstanceId));
            Assert.Equal(new[] { "p1" }, DronePartInventoryManager.GetAvailablePartsForSlot(profile, config, "guard", guard.ModSlots[0]).Select(p => p.PartInstanceId));

            Assert.False(DroneSelectionManager.TrySelectDrone("titan"));
            Assert.True(DroneSelectionManager.TrySelectDrone("scout"));
            Assert.Equal("scout", DroneSelectionManager.ResolveSelectedDrone().Id);
            Assert.True(DroneSelectionManager.TrySelectNoDrone());
            Assert.False(DroneSelectionManager.ResolveSelectedBuild().IsValid);
            Assert.True(DroneSelectionManager.TrySelectDrone("scout"));

            // The scout leaves the config: its pick and its equipped part are dropped on load.
            config.DroneList.Remove(scout);
            config.RebuildLookupDictionaries();
            profile = DroneSelectionManager.LoadProfile();
            Assert.Equal("guard", profile.SelectedDroneId);
            Assert.Empty(profile.SelectedPartsByDroneAndSlot);
            Assert.True(DronePartInventoryManager.TryEquipPart("guard", "gun", "p2"));
        });
    }
}
