/*
 * Tests drone blueprints being manufactured into parts as rooms are left, and parts being equipped
 * and drones selected against the saved profile. WithDrones points the game data folder at a new
 * temporary folder and installs a DroneConfig with one part, laser; it undoes both afterwards.
 * Each test adds its own blueprints or drones and rebuilds the config's lookups before use.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using DALROVO;
using UnityEngine;
using Xunit;
using Lab = DALROVO.DronePartManufacturingManager;
using Parts = DALROVO.DronePartInventoryManager;
using Select = DALROVO.DroneSelectionManager;

namespace Tests
{
    public class DroneTests
    {
        private static T Set<T>(T target, string property, object value) => EntityTests.Set(target, (property, value));

        /// <summary>
        /// Every asset gets an unlock requirement, but only titan's carries a value, and selecting
        /// titan fails below.
        /// </summary>
        private static T Data<T>(string id) where T : ScriptableObject =>
            Set(Set(ScriptableObject.CreateInstance<T>(), "Id", id), "UnlockRequirement", new DroneUnlockRequirement(id == "titan" ? "locked" : null));

        /// <summary>
        /// Invokes the private static room-exit event as leaving a room would; with no listeners it
        /// does nothing.
        /// </summary>
        private static void ExitRoom() =>
            ((Action)typeof(POBSceneManager).GetField("OnExitRoom", BindingFlags.Static | BindingFlags.NonPublic).GetValue(null))?.Invoke();

        private static void WithDrones(Action<DroneConfig> test)
        {
            EngineLoop.Reset();
            var previous = Environment.GetEnvironmentVariable("GAME_DATA_PATH");
            var folder = Path.Combine(Path.GetTempPath(), "drones-" + Guid.NewGuid().ToString("N"));
            Environment.SetEnvironmentVariable("GAME_DATA_PATH", folder);
            var config = Set(ScriptableObject.CreateInstance<DroneConfig>(), "SystemUnlockRequirement", new DroneUnlockRequirement());
            config.PartList.Add(Data<DroneModDataSO>("laser"));
            config.InitializeCurrent();
            try
            {
                test(config);
            }
            finally
            {
                // Selection and the config's current instance are reset before the folder is
                // removed, so the next test starts without this drone state.
                Select.ClearSelection();
                typeof(ConfigInitSingleton<DroneConfig>).GetProperty("Current").SetValue(null, null);
                Environment.SetEnvironmentVariable("GAME_DATA_PATH", previous);
                EngineLoop.Reset();
                Directory.Delete(folder, true);
            }
        }

        [Fact]
        public void ABlueprintInTheLabBecomesAPartAsRoomsAreLeft() => WithDrones(config =>
        {
            var blueprint = Set(Set(Set(ScriptableObject.CreateInstance<DroneBlueprintDataSO>(), "Id", "scope"), "RequiredSeconds", 1000), "QualityMin", 3);
            blueprint.CandidatePartIds.Add("laser");
            config.BlueprintList.Add(blueprint);
            config.RebuildLookupDictionaries();
            // Placed first, with 600 for the room type currently set, so each counted exit here
            // adds 600 seconds toward the blueprint's 1000.
            config.IncubationRoomAccelerationEntries.Insert(0, new DroneIncubationRoomAccelerationEntry(POBSceneManager.CurrentRoomType, 600));
            var bridge = new GameObject("Lab").AddComponent<DroneIncubationProgressBridge>();
            const string slot = DroneIncubationConfig.ManufacturingSlotId;

            // An unknown blueprint id grants nothing; two of scope yield two separate blueprint
            // instances.
            Assert.Empty(DroneBlueprintEconomyManager.GrantBlueprintReward("unknown", 1, DroneBlueprintRewardSource.Console));
            var granted = DroneBlueprintEconomyManager.GrantBlueprintReward("scope", 2, DroneBlueprintRewardSource.Console);
            Assert.True(Lab.StartManufacturing(slot, granted[0].BlueprintId));
            // The slot is busy with the first blueprint, so the second is refused, and so is any
            // slot id other than the manufacturing one.
            Assert.False(Lab.StartManufacturing(slot, granted[1].BlueprintId));
            Assert.False(Lab.StartManufacturing("slot_1", granted[0].BlueprintId));
            Assert.False(Lab.TryCompleteManufacturing(slot, out _));

            ExitRoom();
            // One exit credits 600 of 1000 seconds, leaving about 400.
            Assert.InRange(Lab.GetSlotView(slot).RemainingSeconds, 390f, 400f);
            // With the bridge disabled an exit adds nothing: progress stays at 0.6, which is
            // 600/1000.
            bridge.enabled = false;
            ExitRoom();
            bridge.enabled = true;
            Assert.InRange(Lab.GetSlotView(slot).Progress, 0.6f, 0.61f);
            // The second counted exit passes 1000, so the part can be collected: laser, the only
            // candidate, at the blueprint's minimum quality of 3.
            ExitRoom();
            Assert.True(Lab.TryCompleteManufacturing(slot, out var part));
            Assert.Equal(("laser", 3), (part.PartDataId, part.Quality));
            var profile = Select.LoadProfile();
            // The used blueprint is gone and the unused one remains, next to the new part.
            Assert.Equal(granted[1].BlueprintId, Assert.Single(profile.Blueprints).BlueprintId);
            Assert.Equal(part.PartInstanceId, Assert.Single(profile.PartInventory).PartInstanceId);
        });

        [Fact]
        public void APartSitsInOneSlotAtATimeAndAGoneDroneFallsBackToTheDefault() => WithDrones(config =>
        {
            foreach (var id in new[] { "scout", "guard", "titan" })
            {
                var slot = Set(new DroneModSlotData(), "SlotId", "gun");
                slot.AllowedMods.Add(config.PartList[0]);
                config.DroneList.Add(Data<DroneDataSO>(id));
                config.DroneList[^1].ModSlots.Add(slot);
            }
            Set(config, "DefaultDroneId", "guard");
            config.RebuildLookupDictionaries();
            var profile = Select.LoadProfile();
            Assert.Equal("guard", profile.SelectedDroneId);
            profile.PartInventory.Add(new DronePartInstanceSaveData { PartInstanceId = "p1", PartDataId = "laser", Quality = 1 });
            profile.PartInventory.Add(new DronePartInstanceSaveData { PartInstanceId = "p2", PartDataId = "laser", Quality = 4 });
            Select.SaveProfile(profile);

            Assert.True(Parts.TryEquipPart("scout", "gun", "p1"));
            // p1 already sits in scout's gun, so guard cannot take it; scout has no wing slot at
            // all.
            Assert.False(Parts.TryEquipPart("guard", "gun", "p1"));
            Assert.False(Parts.TryEquipPart("scout", "wing", "p2"));
            Assert.True(Parts.TryEquipPart("scout", "gun", "p2"));
            profile = Select.LoadProfile();
            // Both laser parts are offered for scout's gun, listed with p2 before p1.
            Assert.Equal(new[] { "p2", "p1" }, Parts.GetAvailablePartsForSlot(profile, config, "scout", config.DroneList[0].ModSlots[0]).Select(p => p.PartInstanceId));

            // Titan's unlock requirement is not met; choosing no drone succeeds but leaves no
            // valid build.
            Assert.False(Select.TrySelectDrone("titan"));
            Assert.True(Select.TrySelectNoDrone());
            Assert.False(Select.ResolveSelectedBuild().IsValid);
            Assert.True(Select.TrySelectDrone("scout"));
            Assert.Equal("scout", Select.ResolveSelectedDrone().Id);

            // The scout leaves the config: its pick and its equipped part are dropped on load.
            config.DroneList.RemoveAt(0);
            config.RebuildLookupDictionaries();
            profile = Select.LoadProfile();
            Assert.Equal("guard", profile.SelectedDroneId);
            Assert.Empty(profile.SelectedPartsByDroneAndSlot);
        });
    }
}
