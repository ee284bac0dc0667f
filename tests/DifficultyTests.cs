/*
 * Exercises DifficultyPanel's static state in two ways. First, a slot's saved difficulty keys are
 * migrated to the current DifficultySettingsConfig when the slot loads, and chosen stacks are
 * summed into a difficulty amount. Second, a weekly Tower start from the panel leads through the
 * lobby pickup to the first floor. Both tests change shared configs and static state and put them
 * back in finally blocks.
 */
using System.Collections.Generic;
using System.Reflection;
using DALROVO;
using DALROVO.CoreSystem;
using DALROVO.Item;
using DALROVO.Managers;
using DALROVO.Weapons;
using UnityEngine;
using UnityEngine.AddressableAssets;
using Xunit;
using static Tests.DialogueTests;
using static Tests.PlayerTests;

namespace Tests
{
    // DifficultyPanel's rules: a slot's saved choices are brought to the current catalog when the slot loads,
    // and the chosen stacks add difficulty where selection applies.
    public class DifficultyTests
    {
        /// <summary>
        /// One DifficultyDataSO per stack, so the array length caps the stacks; Selection("Haste",
        /// 2, 3) makes a first stack worth 2 and a second worth 3.
        /// </summary>
        private static DifficultyConfig Selection(string name, params int[] amounts)
        {
            var config = ScriptableObject.CreateInstance<DifficultyConfig>();
            config.name = name;
            var data = new DifficultyDataSO[amounts.Length];
            for (int i = 0; i < amounts.Length; i++)
                data[i] = Set(ScriptableObject.CreateInstance<DifficultyDataSO>(), "DifficultyAmount", amounts[i]);
            return Set(config, "DifficultyData", data);
        }

        [Fact]
        public void AnOldSlotIsMigratedOnLoadAndItsSelectionAddsDifficultyWhereSelectionApplies()
        {
            InFreshDataFolder(() =>
            {
                var settings = ScriptableObject.CreateInstance<DifficultySettingsConfig>();
                settings.DifficultyData["Haste"] = Selection("Haste", 2, 3);
                settings.DifficultyData["Armor"] = Selection("Armor", 4);
                // Saved keys named Speed are read as Haste when a slot loads.
                settings.LegacyKeyMigration["Speed"] = "Haste";
                foreach (var type in new[] { DifficultyType.Normal, DifficultyType.Hard, DifficultyType.PureBlood1, DifficultyType.PureBlood2 })
                    settings.DefaultDifficultyData[type] = ScriptableObject.CreateInstance<DifficultyDataSO>();
                settings.InitializeCurrent();
                var mode = POBSceneManager.CurrentRunMode;
                try
                {
                    // The keys are written while slot 2 is current, and switching to slot 1 and
                    // back reloads slot 2, so the load-time migration runs on them.
                    Assert.True(SaveUtilities.SwitchSlot(2));
                    SaveUtilities.AddPermKey(SaveUtilities.HighestDifficultyUnlockedKey, DifficultyType.PureBlood2);
                    // The saved default, PureBlood6, lies past the highest unlocked PureBlood2;
                    // after the reload both the current type and the saved default are Normal.
                    SaveUtilities.AddPermKey(SaveUtilities.DefaultDifficultyKey, DifficultyType.PureBlood6);
                    SaveUtilities.AddPermKeyAndFlush(SaveUtilities.DifficultyKey, new Dictionary<string, int> { ["Speed"] = 5, ["Armor"] = 1, ["Gone"] = 2 });
                    Assert.True(SaveUtilities.SwitchSlot(1));
                    Assert.True(SaveUtilities.SwitchSlot(2));
                    Assert.Equal(DifficultyType.Normal, DifficultyPanel.CurrentDifficultyType);
                    // The cleared set follows the highest unlocked type: Hard through PureBlood2,
                    // without Normal. A SortedSet makes the comparison independent of order.
                    Assert.Equal(new[] { DifficultyType.Hard, DifficultyType.PureBlood1, DifficultyType.PureBlood2 }, new SortedSet<DifficultyType>(DifficultyPanel.ClearedDifficulties));
                    // Speed 5 becomes Haste and is cut to Haste's two stacks, Armor 1 fits and
                    // stays, and Gone, absent from the catalog, is dropped.
                    Assert.Equal(new Dictionary<string, int> { ["Haste"] = 2, ["Armor"] = 1 }, DifficultyPanel.CurrentDifficultyInfo);
                    Assert.True(DifficultyPanel.ActiveSelectionDif);
                    Assert.Equal(DifficultyType.Normal, SaveUtilities.LoadPermKey(SaveUtilities.DefaultDifficultyKey, DifficultyType.Endless));

                    // Stack N adds its N-th amount; unknown names and stacks past the end add nothing; tutorials add none.
                    POBSceneManager.CurrentRunMode = GameRunMode.Basic;
                    // Haste at 2 stacks adds 3, Armor at 2 stacks is past its single amount and
                    // adds 0, and Gone adds 0, for a total of 3.
                    DifficultyPanel.RestoreDifficulty(DifficultyType.PureBlood1, new Dictionary<string, int> { ["Haste"] = 2, ["Armor"] = 2, ["Gone"] = 1 });
                    Assert.Equal(3, DifficultyPanel.CurrentDifficultyAmount);
                    POBSceneManager.CurrentRunMode = GameRunMode.Tutorial;
                    DifficultyPanel.RestoreDifficulty(DifficultyType.PureBlood1, new Dictionary<string, int> { ["Haste"] = 2 });
                    Assert.Equal(0, DifficultyPanel.CurrentDifficultyAmount);
                }
                finally
                {
                    POBSceneManager.CurrentRunMode = mode;
                    // The panel's difficulty is static, so it is reset to Normal with no selection
                    // for later tests.
                    DifficultyPanel.RestoreDifficulty(DifficultyType.Normal, new Dictionary<string, int>());
                }
            });
        }

        // DifficultyPanel's weekly start on the Tower track enters the lobby (the tower room, holding a weekly tower pickup). The weekly
        // content in its plainest form: one weapon package (a primary of rarity II at enhancement 2), ten floors of a rat each; the
        // manager readies the cycle of the game's clock.
        [Fact]
        public void TheWeeklyTowerStartGivesTheLobbyPickupThePlansWeaponAndTheTowersEnterGoesToTheFirstFloor()
        {
            InFreshDataFolder(() =>
            {
                EntityTests.Scene();
                WorldPickupTests.PickupCanvases();
                HeroClass();
                ScriptableObject.CreateInstance<WeaponConfig>().InitializeCurrent();
                ScriptableObject.CreateInstance<TextConfig>().InitializeCurrent();
                ScriptableObject.CreateInstance<TalentConfig>().InitializeCurrent();
                Set(ConfigLoadSingleton<LoadAssets>.Current, "VoroniFeature", ScriptableObject.CreateInstance<Blit>());   // the ultimate's screen effect
                ScriptableObject.CreateInstance<POBPrefabConfig>().InitializeCurrent();
                ScriptableObject.CreateInstance<DifficultySettingsConfig>().InitializeCurrent();
                var weapons = WeaponDataProvider.RegisterRuntimeWeapons("weekly", new[] { WeaponShopTests.Weapon("W_T1", ItemRarity.II) });
                var tower = ScriptableObject.CreateInstance<WeeklyTowerChallengeConfig>();
                // One selection slot with a single candidate, so W is the only rule the weekly
                // plan can pick: weapon W_T1 at rarity II and enhancement 2.
                tower.RuleSelectionSlots.Add(new WeeklyTowerRuleSelectionSlot { SelectionId = "Weapon", CandidateRules = { new WeeklyTowerChallengeRule { RuleId = "W", WeaponIds = { "W_T1" }, WeaponRarity = ItemRarity.II, WeaponEnhancementLevel = 2 } } });
                for (var floor = 1; floor <= 10; floor++)
                    tower.Floors.Add(new WeeklyTowerFloorDefinition { FloorNumber = floor, RoomId = $"TowerFloor{floor:00}", EntityRules = { new WeeklyTowerEntityRuleDefinition { RuleId = "F" + floor, Entities = { new WeeklyTowerEntityCount { EntityId = "Rat" } } } } });
                Set(ScriptableObject.CreateInstance<WeeklyChallengeConfig>(), "TowerChallenge", tower).InitializeCurrent();
                ConfigLoadSingleton<LoadAssets>.Current.AllEntityPrefabNames["Rat"] = "Rat";
                // Each room is an inactive object whose Room is configured as a tower room, ready
                // to serve as a prefab.
                GameObject Room(string name)
                {
                    var room = new GameObject(name);
                    room.SetActive(false);
                    Set(room.AddComponent<Room>(), "RoomConfig", Set(ScriptableObject.CreateInstance<RoomConfig>(), "RoomType", RoomType.RoomTower));
                    return room;
                }
                var lobby = Room("TowerLobby");
                Child<WeeklyTowerWeaponPickup>(lobby.transform, "LobbyPrimary");
                var levels = ConfigLoadSingleton<LevelConfig>.Current;
                // The lobby is registered as the unique room of the tower type; the first floor is
                // listed as an ordinary room in the level config and catalog.
                levels.UniqueRoom[RoomType.RoomTower] = "TowerLobby";
                levels.AllRooms.Add("TowerFloor01");
                levels.RoomNameToType["TowerFloor01"] = RoomType.RoomTower;
                AddressableCatalog.Add("TowerFloor01", Room("TowerFloor01"));
                // RoomChange builds the managers and player and adds the lobby to the level config
                // and catalog.
                DoorTests.RoomChange(lobby, RoomType.RoomTower);
                new GameObject("Managers").AddComponent<WeeklyChallengeManager>();
                WorkshopSessionIntegrity.CompleteStartup();
                try
                {
                    EngineLoop.Run(0.2f);
                    var panel = Set(Set(new GameObject("Difficulty").AddComponent<DifficultyPanel>(), "currentMode", ModeType.WeeklyChallenge), "selectedWeeklyTrack", WeeklyChallengeTrackType.Tower);
                    // StartGame is private, so it is invoked through reflection after the panel's
                    // mode and weekly track are set on its serialized fields.
                    typeof(DifficultyPanel).GetMethod("StartGame", BindingFlags.Instance | BindingFlags.NonPublic).Invoke(panel, null);
                    EngineLoop.Run(0.2f);
                    Assert.Equal("TowerLobby", POBSceneManager.CurrentRoomName);
                    var pickup = POBSceneManager.CurrentRoom.GetComponentInChildren<WeeklyTowerWeaponPickup>(true);
                    var held = pickup.CurrentStatus;
                    // The held weapon follows the rule: W_T1 at enhancement 2, no random affixes,
                    // flagged WeeklyTowerOnly.
                    Assert.Equal(("W_T1", 2, 0, true), (held.WeaponId, held.EnhancementLevel, held.RuntimeRandomAffixes.Count, held.WeeklyTowerOnly));
                    pickup.TryTriggerInteraction(Player.Instance.Core);
                    var entered = WeeklyTowerChallengeRuntime.BeginAttemptAsync("01");
                    EngineLoop.Run(0.2f);
                    // The task completes during the engine run; if it returns false, LastError
                    // gives the failure message.
                    Assert.True(entered.GetAwaiter().GetResult(), WeeklyTowerChallengeRuntime.LastError);
                    Assert.Equal("TowerFloor01", POBSceneManager.CurrentRoomName);
                }
                finally
                {
                    // TowerFloor01 was added by hand rather than through RoomChange, but
                    // LeaveRoomChange removes it from the level config and catalog the same way.
                    foreach (var room in new[] { "TowerLobby", "TowerFloor01" }) DoorTests.LeaveRoomChange(room);
                    levels.UniqueRoom.Remove(RoomType.RoomTower);
                    ConfigLoadSingleton<LoadAssets>.Current.AllEntityPrefabNames.Remove("Rat");
                    POBSceneManager.CurrentRunMode = GameRunMode.None;
                    typeof(POBSceneManager).GetProperty(nameof(POBSceneManager.CurrentRoomType)).SetValue(null, default(RoomType));   // the ScorePanel reads a tower room
                    weapons.Dispose();
                    Set(ConfigLoadSingleton<LoadAssets>.Current, "VoroniFeature", null);
                    Unload(typeof(WeaponConfig), typeof(TalentConfig), typeof(POBPrefabConfig), typeof(DifficultySettingsConfig), typeof(WeeklyChallengeConfig));
                }
            });
        }
    }
}
