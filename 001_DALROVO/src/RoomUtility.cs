/*
 * Spawns rooms through a shared RoomCache and AssetsManager, then prepares an entered room. It
 * places the player at the entry, starts level music, lays out door pickups for the next step and,
 * in transition rooms, spawns the chosen door's rewards and a dummy. HandleLoot grants resources
 * from RewardConfig formulas and, depending on room type, spawns exits or opens the score panel.
 * Configs are read through singletons on each access, while the cache size is fixed when the class
 * first initialises. Doors and rewards are spaced RewardDistance apart along x from the room exit.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.Item;
using DALROVO.Utilities;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// A static utility class that handles room creation, pooling, loot generation, and door mapping.
    /// </summary>
    [Serializable]
    public static class RoomUtility
    {
        /// <summary>
        /// The cache size comes from LoadAssets if that config exists at static initialisation,
        /// otherwise from DefaultRoomCacheSize. The field is readonly, so later config changes
        /// never resize the cache.
        /// </summary>
        public static readonly RoomCache Cache = new RoomCache(
            ConfigLoadSingleton<LoadAssets>.Current
                ? ConfigLoadSingleton<LoadAssets>.Current.RoomCacheSize
                : DefaultRoomCacheSize);
        const int DefaultRoomCacheSize = 4;
        private static LevelConfig levelConfig => ConfigLoadSingleton<LevelConfig>.Current;
        private static RewardConfig rewardData => ConfigInitSingleton<RewardConfig>.Current;
        private static SceneConfig sceneConfig => ConfigInitSingleton<SceneConfig>.Current;
        private static POBPrefabConfig prefabConfig => ConfigInitSingleton<POBPrefabConfig>.Current;

        public static async UniTask<Room> SpawnRoomAsync(string roomName, Transform parent, string fallBackRoomName)
        {
            return await Cache.SpawnAsync(roomName, parent, fallBackRoomName);
        }

        public static async UniTask<Room> SpawnRoomAsync(string roomName, Vector3 position, PoolType poolType, string fallBackRoomName = null)
        {
            return await Cache.SpawnAsync(roomName, position, poolType, fallBackRoomName);
        }

        /// <summary>
        /// Prefers an asset already registered with AssetsManager and loads through the cache only
        /// otherwise. An empty key or a failed load logs and returns null.
        /// </summary>
        public static async UniTask<Room> SpawnRoomAsync(string roomName, Vector3 position, PoolType poolType, bool activateOnSpawn)
        {
            if (string.IsNullOrEmpty(roomName))
            {
                Debug.LogWarning($"[RoomUtility] Room key is null or empty.");
                return null;
            }

            if (AssetsManager.Peek<Room>(roomName))
                return AssetsManager.Spawn<Room>(roomName, position, poolType, activateOnSpawn);

            var room = await Cache.LoadAsync(roomName);
            if (room)
                return AssetsManager.Spawn(room, position, Quaternion.identity, poolType, activateOnSpawn);

            Debug.LogError($"[RoomUtility] Failed to load room prefab for key '{roomName}'.");
            return null;
        }

        public static void ProtectRoomCacheKey(string roomName)
        {
            if (string.IsNullOrEmpty(roomName))
                return;

            Cache.SetProtectedKey(roomName);
        }

        /// <summary>
        /// Preloads music for the room's type, then starts the cache load without awaiting it,
        /// discarding the task.
        /// </summary>
        public static void PreLoadRoom(string roomName)
        {
            AudioReference.PreLoadMusic(POBSceneManager.CurrentLevel, ConfigLoadSingleton<LevelConfig>.Current.GetRoomType(roomName));
            _ = Cache.LoadAsync(roomName);
        }

        /// <summary>
        /// Awaits a cache load and turns both a null result and any exception into false, logging
        /// the exception message.
        /// </summary>
        public static async UniTask<bool> EnsureRoomLoadableAsync(string roomName)
        {
            if (string.IsNullOrEmpty(roomName))
                return false;

            try
            {
                return await Cache.LoadAsync(roomName) != null;
            }
            catch (Exception ex)
            {
                Debug.LogWarning($"[RoomUtility] Room '{roomName}' is not loadable: {ex.Message}");
                return false;
            }
        }

        public static void UnloadExceptStartRoom()
        {
            // Unloads every cached room except those typed StartRoom or BaseShip.
            Cache.Unload(r => !IsStructuralRoomKeptOnRestart(r.RoomConfig.RoomType));
        }

        private static bool IsStructuralRoomKeptOnRestart(RoomType roomType)
        {
            return roomType is RoomType.StartRoom or RoomType.BaseShip;
        }

        public static void CheckRoomsAndDoors(
            RoomType roomType,
            Room room,
            LevelType level,
            int totalRoom,
            RoomStep step,
            Dictionary<int, DoorInfo> selectedDoors)
        {
            // The player is moved and music started before the early return, so levels at or below
            // BaseShip in enum order, and rooms with no step, still get both.
            Player.Instance.SetPlayerPosition((Vector3)room.Enter);
            AudioManager.Instance.PlayMusic(level, roomType);
            if (level <= LevelType.BaseShip || step == null) return;

            Vector3 exitPosition = (Vector3)room.Exit;

            // Rooms that the scene config marks for skipping automatic doors get no doors or
            // rewards.
            if (sceneConfig != null && sceneConfig.ShouldSkipAutoDoor(roomType))
                return;

            if (roomType == RoomType.TransitionRoom)
            {
                SetDoors(exitPosition, step);
                // The rewards shown belong to the door stored under key totalRoom - 1. Without
                // that entry, only the doors are laid out.
                if (selectedDoors.TryGetValue(totalRoom - 1, out var doorInfo))
                {

                    // The first reward sits 2.5 spacings left of the exit, and each later one a
                    // further spacing left. With a spacing of 2 on x, rewards are at -5, -7 and
                    // -9, the dummy at -3, and the doors at 0, 2 and 4.
                    Vector3 rewardPosition = exitPosition + Vector3.left * (rewardData.RewardDistance * 2.5f);

                    POBAnalytics.LogTimeline("Reward", doorInfo.Reward.ToString());
                    var rewards = rewardData.GetRewards(doorInfo.Reward);
                    if (rewards != null)
                    {
                        for (int i = 0; i < rewards.Count; i++)
                        {
                            Vector3 spawnPos = rewardPosition + Vector3.left * (i * rewardData.RewardDistance);
                            // Each spawn runs inside a WithSource scope naming a RoomReward source
                            // after the reward, and the scope closes before the next reward.
                            using (PickupSpawnRegistry.WithSource(PickupSpawnSource.Named(PickupSpawnSourceKind.RoomReward, doorInfo.Reward.ToString())))
                            {
                                AssetsManager.Spawn(rewards[i], spawnPos, PoolType.Item, false);
                            }
                        }
                    }

                    Vector3 dummyPosition = exitPosition + Vector3.left * (rewardData.RewardDistance * 1.5f);
                    AssetsManager.Spawn(prefabConfig.Dummy, dummyPosition, PoolType.Entity, false);
                    return;
                }
            }
            else
            {
                SetDoors(exitPosition, step);
            }
        }

        /// <summary>
        /// Creates door pickups that lead to next rooms based on the room step and level settings.
        /// </summary>
        private static void SetDoors(Vector2 exit, RoomStep step)
        {
            // Doors without a room name, or whose name is missing from RoomNameToType, are skipped
            // without advancing the position. Since i still counts them, the index passed to
            // SetDoorData is the door's place in step.Doors.
            for (int i = 0; i < step.Doors.Count; i++)
            {
                var door = step.Doors[i];
                string roomName = door.RoomName;
                if (string.IsNullOrEmpty(roomName)) continue;

                if (!levelConfig.RoomNameToType.TryGetValue(roomName, out var roomType))
                {
                    Debug.LogWarning($"no room type for {roomName}");
                    continue;
                }

                var item = AssetsManager.Spawn(prefabConfig.DoorPickup, (Vector3)exit, PoolType.Generic, false);
                item.SetDoorData(step.Level, roomName, door.RoomType, door.Reward, i);

                exit += Vector2.right * rewardData.RewardDistance;
            }
        }

        /// <summary>
        /// Calculates and places room loot, rewards, and portal states based on current room logic.
        /// </summary>
        public static void HandleLoot(BattleRoomContext battleRoomContext)
        {
            RoomType type = battleRoomContext.RoomType;
            // Does nothing when the player is missing or inactive, or when not in play mode.
            if (!Player.Instance || !Player.Instance.gameObject.activeSelf || !Application.isPlaying)
                return;

            var weeklyRun = WeeklyTowerChallengeRuntime.IsWeeklyTowerRun;
            // Weekly tower runs get no resource loot. Otherwise each resource's formula is
            // evaluated to an int with the resource RNG, then passed to GetModResource and to the
            // IncreaseResourceEvent.
            if (!weeklyRun && rewardData.RoomLoots.TryGetValue(type, out var byResource))
            {
                // loots is one static dictionary reused across calls, so it is cleared first, and
                // the same instance goes to both the stat call and the event.
                loots.Clear();
                foreach (var (res, loot) in byResource)
                    loots[res] = PobFormulaEvaluation.EvaluateToInt(
                        loot.Formula,
                        GameValueContext.Instance,
                        RngUtility.ResourceRng);

                Player.Instance.Stats.GetModResource(loots);

                SubjectEvent<IncreaseResourceEvent, Core, Dictionary<ResourceType, int>>.Trigger(
                    Player.Instance.Core,
                    loots);
            }

            // Battle rooms get a transition door at the exit, and challenge rooms get next-step
            // doors when a step is set. Other room types, apart from towers, place nothing.
            switch (type)
            {
                case RoomType.Battle:
                    AssetsManager.Spawn(prefabConfig.TransitionDoorPickup, battleRoomContext.ExitPosition);
                    break;

                case RoomType.Challenge:
                    if (battleRoomContext.Step != null)
                        SetDoors((Vector2)battleRoomContext.ExitPosition, battleRoomContext.Step);
                    break;

                case RoomType.RoomTower:
                    // In a weekly run a rejected clear is only logged, and the score panel still
                    // opens.
                    if (weeklyRun && !WeeklyTowerChallengeRuntime.CompleteCurrentClear())
                        Debug.LogWarning("[WeeklyTower] Challenge clear rejected: " + WeeklyTowerChallengeRuntime.LastError);
                    PanelManager.Instance.OpenRegisteredPanel(POBPanelKey.ScorePanel);
                    break;
            }
        }

        private static readonly Dictionary<ResourceType, int> loots = new Dictionary<ResourceType, int>();
    }
}
