using System;
using System.IO;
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
    }
}
