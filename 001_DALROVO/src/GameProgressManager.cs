/*
 * Keeps one progress record per save slot in static state. It loads the record from a permanent
 * save key and writes it back on save events. Event handlers for room entry, deaths, resource
 * spending, run completion and endless cycle completion update both lifetime counters and
 * round-scoped fields. Callers first go through EnsureLoadedForCurrentSlot, so reads and writes
 * follow the active slot after a switch. The static constructor registers the slot events, so they
 * are handled before any instance starts; Start registers the gameplay events and OnDestroy
 * removes them. The internal overloads take the record as a parameter, so the shop and door
 * calculations work on any ProgressSaveData.
 */
using Cysharp.Threading.Tasks;
using DALROVO.CoreSystem;
using DALROVO.POBUtilities;
using DALROVO.UI;
using DALROVO.Utilities;
using DALROVO.Utilities.Interfaces;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace DALROVO
{
    public class GameProgressManager : MonoSingleton<GameProgressManager>
    {
        private static string SaveKey = SaveUtilities.GameProgressSaveKey;

        private const string ConsoleKillSource = "ConsoleCode";
        /// <summary>
        /// Joins a door name and an endless cycle count into a per-cycle door key. For example,
        /// door "Gate" in cycle 3 becomes "Gate::endless-cycle::3".
        /// </summary>
        private const string EndlessDoorCycleKeySeparator = "::endless-cycle::";
        /// <summary>
        /// -1 means no slot has been loaded yet. EnsureLoadedForCurrentSlot reloads whenever this
        /// differs from the current slot index.
        /// </summary>
        private static int _loadedSlotIndex = -1;

        public static ProgressSaveData SaveData { get; private set; } = new ProgressSaveData();
        /// <summary>
        /// Set to false by Load when a stored key exists but LoadPermKey handed back the fallback
        /// object. Save then skips writing, so the stored entry is not replaced by a blank record.
        /// </summary>
        public static bool IsProgressDataAvailableForCurrentSlot { get; private set; } = true;

        /// <summary>
        /// Null until the first SetKiller call, and null again after the active slot is deleted.
        /// SetKiller itself never stores null: it stores either an empty string or a name.
        /// </summary>
        public static string Killer { get; private set; } = null;

        static GameProgressManager()
        {
            // Registered in the static constructor rather than in Start, so slot switches and
            // deletions are handled for the whole lifetime of the type, independent of any
            // instance.
            BaseEvent<SlotSwitchedEvent, int>.Register(OnSlotSwitched);
            BaseEvent<SlotDeletedEvent, int>.Register(OnSlotDeleted);
        }

        private static void OnSlotDeleted(int deletedSlotIndex)
        {
            // Dry-run switches and deletions of other slots are ignored. Only deleting the active
            // slot wipes the in-memory record.
            if (SaveUtilities.SlotSwitchDryRun || deletedSlotIndex != SaveUtilities.CurrentSlotIndex)
                return;
            SaveData = new ProgressSaveData();
            IsProgressDataAvailableForCurrentSlot = true;
            Killer = null;
            // Resetting to -1 forces the next EnsureLoadedForCurrentSlot call to reload from
            // storage.
            _loadedSlotIndex = -1;
        }

        private static void OnSlotSwitched(int newSlotIndex)
        {
            if (SaveUtilities.SlotSwitchDryRun)
                return;
            Load();
        }

        private void Start()
        {
            // Save and Load are static, so these registrations stay tied to the type's shared data
            // even though they are made and removed with this instance.
            BaseEvent<SaveGameEvent>.Register(Save);
            BaseEvent<LoadGameEvent>.Register(Load);
            POBSceneManager.OnBeforeEnterRoom += HandleRoomWithArc;
            POBSceneManager.OnAfterEnterRoom += HandleClassGrowthAfterEnterRoom;
            Death.OnDeath += HandleDeathEvent;
            BaseEvent<RunCompletionEvent>.Register(HandleOnFinishGame);
            BaseEvent<OnPlayerResourceDecreaseEvent, Dictionary<ResourceType, int>>.Register(OnResourceDecrease);
            BaseEvent<EndlessCycleCompletedEvent, int>.Register(HandleEndlessCycleCompleted);
            Load();
        }

        private void OnDestroy()
        {
            BaseEvent<SaveGameEvent>.Unregister(Save);
            BaseEvent<LoadGameEvent>.Unregister(Load);
            POBSceneManager.OnBeforeEnterRoom -= HandleRoomWithArc;
            POBSceneManager.OnAfterEnterRoom -= HandleClassGrowthAfterEnterRoom;
            Death.OnDeath -= HandleDeathEvent;
            BaseEvent<RunCompletionEvent>.Unregister(HandleOnFinishGame);
            BaseEvent<OnPlayerResourceDecreaseEvent, Dictionary<ResourceType, int>>.Unregister(OnResourceDecrease);
            BaseEvent<EndlessCycleCompletedEvent, int>.Unregister(HandleEndlessCycleCompleted);
        }

        static void Save()
        {
            // Reloads first if the slot changed, so data loaded for one slot is never written
            // under another slot's key.
            EnsureLoadedForCurrentSlot();
            if (!IsProgressDataAvailableForCurrentSlot) return;
            SaveUtilities.AddPermKey(SaveKey, SaveData);
        }

        static void Load()
        {
            bool hadStoredProgress = SaveUtilities.PermKeyExists(SaveKey);
            var fallback = new ProgressSaveData();
            SaveData = SaveUtilities.LoadPermKey(SaveKey, fallback);
            // With no stored key, a fresh record is expected and counts as available. With a key
            // present, getting back the very fallback instance (checked by reference, not by
            // content) marks the slot unavailable.
            IsProgressDataAvailableForCurrentSlot = !hadStoredProgress || !ReferenceEquals(SaveData, fallback);
            _loadedSlotIndex = SaveUtilities.CurrentSlotIndex;
        }

        public static void EnsureLoadedForCurrentSlot()
        {
            // Loads only when the slot index changed or the record is missing. Repeated calls
            // within the same slot are otherwise free.
            if (_loadedSlotIndex == SaveUtilities.CurrentSlotIndex && SaveData != null)
            {
                return;
            }
            Load();
        }

        private void OnResourceDecrease(Dictionary<ResourceType, int> decrease)
        {
            EnsureLoadedForCurrentSlot();
            if (decrease == null || decrease.Count == 0) return;
            foreach (var (resourceType, amount) in decrease)
            {
                // Two tallies grow together. DecreaseResources is lifetime, while
                // RoundResourceReduce is cleared at round resets. TryAdd seeds 0 so that += works
                // on a first entry; for example, spending Coin 5 and then Coin 3 leaves 8 in both.
                SaveData.DecreaseResources.TryAdd(resourceType, 0);
                SaveData.DecreaseResources[resourceType] += amount;
                SaveData.RoundResourceReduce.TryAdd(resourceType, 0);
                SaveData.RoundResourceReduce[resourceType] += amount;
                // Only coin spending feeds the achievement counter.
                if (resourceType == ResourceType.Coin)
                    POBAchievements.AddCounter("Coin.Spent", amount);
            }
        }

        public static Dictionary<ResourceType, int> GetShopUnlockProgress()
        {
            EnsureLoadedForCurrentSlot();
            // In endless mode the coin entry is replaced by the spend not yet claimed by shop
            // robbery. Other resources use the raw round tally.
            return BuildShopUnlockProgress(SaveData, POBSceneManager.CurrentRunMode == GameRunMode.Endless);
        }

        public static Dictionary<ResourceType, int> GetShopUnlockRequirements(
            IReadOnlyDictionary<ResourceType, int> baseRequirements)
        {
            // A missing EndlessConfig passes a null increase table, which leaves every requirement
            // at its base value.
            EndlessConfig endlessConfig = ConfigInitSingleton<EndlessConfig>.Current;
            return BuildShopUnlockRequirements(
                baseRequirements,
                endlessConfig != null ? endlessConfig.IncreasePricePerWave : null,
                POBSceneManager.TotalRoomCount,
                POBSceneManager.CurrentRunMode == GameRunMode.Endless);
        }

        /// <summary>
        /// Returns the coin spend of this round that shop robbery has not claimed yet,
        /// and outputs the round's total coin spend.
        /// </summary>
        public static int GetShopRobberyCoinSpend(out int totalCoinSpend)
        {
            EnsureLoadedForCurrentSlot();
            totalCoinSpend = GetRoundCoinSpend(SaveData);
            return GetUnclaimedShopCoinSpend(SaveData);
        }

        public static void RecordShopRobberyClaim(int totalCoinSpend)
        {
            // Outside endless mode, claims are not recorded at all.
            if (POBSceneManager.CurrentRunMode != GameRunMode.Endless)
            {
                return;
            }

            EnsureLoadedForCurrentSlot();
            RecordShopRobberyClaim(SaveData, totalCoinSpend);
        }

        internal static int GetUnclaimedShopCoinSpend(ProgressSaveData progress)
        {
            int roundCoinSpend = GetRoundCoinSpend(progress);
            // A null record or a negative claimed value counts as zero claimed.
            int settledCoinSpend = Math.Max(0, progress?.ShopRobberyClaimedCoinSpend ?? 0);
            // For example, a round spend of 120 with 80 claimed gives 40. A claim above the spend
            // gives 0, never a negative value.
            return Math.Max(0, roundCoinSpend - settledCoinSpend);
        }

        internal static void RecordShopRobberyClaim(ProgressSaveData progress, int totalCoinSpend)
        {
            if (progress == null)
            {
                return;
            }

            // The claim is clamped to between 0 and the current round spend, and the stored value
            // only ratchets upward. For example, with 100 spent, passing 150 stores 100; with 60
            // already claimed, passing 40 keeps 60.
            int clampedTotal = Math.Min(GetRoundCoinSpend(progress), Math.Max(0, totalCoinSpend));
            progress.ShopRobberyClaimedCoinSpend = Math.Max(progress.ShopRobberyClaimedCoinSpend, clampedTotal);
        }

        internal static Dictionary<ResourceType, int> BuildShopUnlockProgress(
            ProgressSaveData progress,
            bool endless)
        {
            // Copies the round tally, so changes to the returned dictionary do not reach the save
            // data.
            Dictionary<ResourceType, int> resources = progress?.RoundResourceReduce != null
                ? new(progress.RoundResourceReduce)
                : new Dictionary<ResourceType, int>();

            if (endless)
            {
                resources[ResourceType.Coin] = GetUnclaimedShopCoinSpend(progress);
            }

            return resources;
        }

        internal static Dictionary<ResourceType, int> BuildShopUnlockRequirements(
            IReadOnlyDictionary<ResourceType, int> baseRequirements,
            IReadOnlyDictionary<ResourceType, int> increasePerRoom,
            int totalRoomCount,
            bool endless)
        {
            var requirements = new Dictionary<ResourceType, int>();

            // A null base table yields an empty requirement set rather than null.
            if (baseRequirements == null)
            {
                return requirements;
            }

            foreach (var (resourceType, baseValue) in baseRequirements)
            {
                // The sum is kept in a long and capped at int.MaxValue, so large per-room
                // increases cannot wrap around. For example, base 50, increase 5 and 12 rooms
                // gives 110. Outside endless mode, with a non-positive base, or with a missing or
                // non-positive increase, the base value is kept. A negative room count counts as
                // 0.
                long adjusted = baseValue;
                if (endless
                    && baseValue > 0
                    && increasePerRoom != null
                    && increasePerRoom.TryGetValue(resourceType, out int increaseValue)
                    && increaseValue > 0)
                {
                    adjusted += (long)increaseValue * Math.Max(0, totalRoomCount);
                }

                requirements[resourceType] = (int)Math.Min(int.MaxValue, adjusted);
            }

            return requirements;
        }

        private static int GetRoundCoinSpend(ProgressSaveData progress)
        {
            // Returns 0 for a null record, a null tally, a missing coin entry, or a negative coin
            // entry.
            return Math.Max(
                0,
                progress?.RoundResourceReduce?.GetValueOrDefault(ResourceType.Coin, 0) ?? 0);
        }

        public static void SetKiller(string killer)
        {
            // Null or empty becomes an empty string. Otherwise a trailing "(Clone)" and any
            // whitespace before it are stripped, so "Slime (Clone)" becomes "Slime".
            Killer = string.IsNullOrEmpty(killer) ? string.Empty : Regex.Replace(killer, @"\s*\(Clone\)$", "");
        }

        /// <summary>
        /// Reset round-scoped progress when a fresh run or a new endless cycle starts.
        /// Covers kill counter, spent resources, per-round door skip state, and (for a fresh run) the killer.
        /// Does NOT touch lifetime counters (Deaths, Finishes, TotalKills, UnlockRooms, etc.).
        /// </summary>
        public static void ResetRoundProgressForNewRun(bool clearKiller = true)
        {
            EnsureLoadedForCurrentSlot();
            // Guards against a missing record so the clears below always have a target.
            if (SaveData == null) SaveData = new ProgressSaveData();
            SaveData.RoundKills = 0;
            SaveData.RoundPluginsAcquired = 0;
            SaveData.RoundResourceReduce ??= new Dictionary<ResourceType, int>();
            SaveData.RoundResourceReduce.Clear();
            SaveData.ShopRobberyClaimedCoinSpend = 0;
            SaveData.UsedDoors ??= new HashSet<string>();
            SaveData.UsedDoors.Clear();
            // Quest state scoped to a run is cleared here as well, not just the saved fields.
            POBQuestBridge.ClearPerRunQuestState();
            // Passing false keeps the current killer name while the round fields are still reset.
            if (clearKiller) SetKiller(string.Empty);
        }

        private static void HandleEndlessCycleCompleted(int completedCycleCount)
        {
            EnsureLoadedForCurrentSlot();
            if (SaveData == null)
            {
                SaveData = new ProgressSaveData();
            }

            // Completing an endless cycle clears only the used-door set. Round kills, spending and
            // shop claims are left as they are.
            ResetUsedDoorsForEndlessCycle(SaveData);
        }

        /// <summary>
        /// Endless route doors are usable once per loop; other round-scoped progress keeps its ResetRoundProgressForNewRun semantics.
        /// </summary>
        internal static void ResetUsedDoorsForEndlessCycle(ProgressSaveData progress)
        {
            if (progress == null)
            {
                return;
            }

            progress.UsedDoors ??= new HashSet<string>();
            progress.UsedDoors.Clear();
        }

        public static bool IsDoorUsedForCurrentCycle(string doorName)
        {
            EnsureLoadedForCurrentSlot();
            if (SaveData == null)
            {
                SaveData = new ProgressSaveData();
            }

            return IsDoorUsedForCycle(
                SaveData,
                doorName,
                EndlessSystemSwitch.UseNewSystem && POBSceneManager.CurrentRunMode == GameRunMode.Endless,
                EndlessCycleTracker.CycleCount);
        }

        public static void MarkDoorUsedForCurrentCycle(string doorName)
        {
            EnsureLoadedForCurrentSlot();
            if (SaveData == null)
            {
                SaveData = new ProgressSaveData();
            }

            MarkDoorUsedForCycle(
                SaveData,
                doorName,
                EndlessSystemSwitch.UseNewSystem && POBSceneManager.CurrentRunMode == GameRunMode.Endless,
                EndlessCycleTracker.CycleCount);
        }

        internal static bool IsDoorUsedForCycle(
            ProgressSaveData progress,
            string doorName,
            bool scopeByEndlessCycle,
            int endlessCycleCount)
        {
            // A null record or a null or empty door name always reads as unused.
            if (progress == null || string.IsNullOrEmpty(doorName))
            {
                return false;
            }

            progress.UsedDoors ??= new HashSet<string>();

            if (!scopeByEndlessCycle)
            {
                // Without cycle scoping, the plain door name is the only mark checked.
                return progress.UsedDoors.Contains(doorName);
            }

            // Even a read changes the set: the plain name and keys from other cycles are removed.
            // A plain-name mark counts only when the cycle count is negative, and it is then
            // rewritten as a cycle key. For example, checking "Gate" in cycle 2 against
            // {"Gate::endless-cycle::1"} removes that key and returns false. Checking "Gate" in
            // cycle -1 against {"Gate"} swaps in "Gate::endless-cycle::-1" and returns true.
            string cycleKey = BuildEndlessDoorCycleKey(doorName, endlessCycleCount);
            bool hasCycleMark = progress.UsedDoors.Contains(cycleKey);
            bool hasLegacyCurrentCycleMark = endlessCycleCount < 0 && progress.UsedDoors.Contains(doorName);
            RemoveOtherCycleKeys(progress.UsedDoors, doorName, cycleKey);

            if (hasLegacyCurrentCycleMark)
            {
                progress.UsedDoors.Add(cycleKey);
            }

            return hasCycleMark || hasLegacyCurrentCycleMark;
        }

        internal static void MarkDoorUsedForCycle(
            ProgressSaveData progress,
            string doorName,
            bool scopeByEndlessCycle,
            int endlessCycleCount)
        {
            if (progress == null || string.IsNullOrEmpty(doorName))
            {
                return;
            }

            progress.UsedDoors ??= new HashSet<string>();

            // Without cycle scoping, the plain name is added and never pruned here.
            if (!scopeByEndlessCycle)
            {
                progress.UsedDoors.Add(doorName);
                return;
            }

            string cycleKey = BuildEndlessDoorCycleKey(doorName, endlessCycleCount);
            // Stale keys are pruned before adding, so each door keeps at most one cycle key at a
            // time.
            RemoveOtherCycleKeys(progress.UsedDoors, doorName, cycleKey);
            progress.UsedDoors.Add(cycleKey);
        }

        private static string BuildEndlessDoorCycleKey(string doorName, int endlessCycleCount)
        {
            return $"{doorName}{EndlessDoorCycleKeySeparator}{endlessCycleCount}";
        }

        private static void RemoveOtherCycleKeys(
            HashSet<string> usedDoors,
            string doorName,
            string currentCycleKey)
        {
            string cyclePrefix = doorName + EndlessDoorCycleKeySeparator;
            // Comparisons are ordinal. Null entries can only match through string.Equals, which
            // handles null, and StartsWith is guarded against null.
            usedDoors.RemoveWhere(key =>
                string.Equals(key, doorName, StringComparison.Ordinal)
                || (key != null
                    && key.StartsWith(cyclePrefix, StringComparison.Ordinal)
                    && !string.Equals(key, currentCycleKey, StringComparison.Ordinal)));
        }

        private void HandleRoomWithArc(LevelType levelType, RoomConfig roomConfig, int totalRoomCount, string roomName)
        {
            EnsureLoadedForCurrentSlot();
            // Entering the base ship or a tower room resets the round kills, spending, shop claims
            // and used doors. Unlike ResetRoundProgressForNewRun, it leaves RoundPluginsAcquired
            // and quest state untouched.
            if (levelType == LevelType.BaseShip || roomConfig.RoomType == RoomType.RoomTower)
            {
                SaveData.RoundKills = 0;
                SaveData.RoundResourceReduce.Clear();
                SaveData.ShopRobberyClaimedCoinSpend = 0;
                SaveData.UsedDoors.Clear();
            }
            // This increments on every such entry, not only when a new maximum is reached.
            if (levelType >= LevelType.Level_4 && roomConfig.IsCountTimeRoom)
            {
                SaveData.HighestTotalRooms++;
            }
            // HighestLevelType and HighestTotalRoomProgress only ever rise, which CheckProgress
            // relies on.
            if (levelType > SaveData.HighestLevelType)
            {
                SaveData.HighestLevelType = levelType;
            }
            if (totalRoomCount > SaveData.HighestTotalRoomProgress)
            {
                SaveData.HighestTotalRoomProgress = totalRoomCount;
            }
            // Room names collected here are what CheckProgress matches against UnlockRoomName.
            SaveData.UnlockRooms.Add(roomName);
            POBAchievements.RecordRoomEntered(roomConfig.RoomType);

            // 成就检测：玩家进入新房间后检测最大生命值和暴击率
            Player player = Player.Instance;
            // Both threshold checks are skipped when there is no player or no stats.
            DALROVO.CoreSystem.Stats playerStats = player != null ? player.Stats : null;
            if (playerStats != null)
            {
                // 最大生命值超过阈值
                if (POBAchievements.TryGetThreshold(SpecialAchievementType.MaxHealth, out float healthThreshold))
                {
                    if (playerStats.GetMax(StatType.Health) > healthThreshold)
                    {
                        POBAchievements.Unlock(SpecialAchievementType.MaxHealth);
                    }
                }

                // 暴击率超过阈值
                if (POBAchievements.TryGetThreshold(SpecialAchievementType.CritOver100, out float critThreshold))
                {
                    if (playerStats.GetMax(StatType.CriticalChancePercent) > critThreshold)
                    {
                        POBAchievements.Unlock(SpecialAchievementType.CritOver100);
                    }
                }
            }
        }

        private void HandleDeathEvent(DamageData info)
        {
            EnsureLoadedForCurrentSlot();
            // When the player dies, the death is counted and the killer recorded. With no source
            // core the killer is the console marker, and with a source but no entity data
            // SetKiller receives null, which stores an empty string.
            if (info.TargetCore == Player.Instance.Core)
            {
                SaveData.DeathTimes += 1;
                SetKiller(info.SourceCore ? info.SourceCore.EntityData?.EntityName : ConsoleKillSource);
                POBAnalytics.LogTimeline("KillBySource", info.Source?.ToString() ?? ConsoleKillSource);
                POBAnalytics.LogTimeline("KillBy", Killer);
            }

            // Kills count only while gameplay is active and a friendly source kills a non-friendly
            // target. Player deaths return here after being recorded.
            if (!Player.Instance.IsGameplayRuntimeActive || info.SourceCore == null || !info.SourceCore.IsFriendly || info.TargetCore.IsFriendly)
                return;

            // The counting work is handed as a delegate to EndlessKillDiagnostics.MeasureProgress.
            EndlessKillDiagnostics.MeasureProgress(() =>
            {
                SaveData.RoundKills += 1;
                SaveData.TotalKills += 1;
                string entityName = info.TargetCore.EntityData.EntityName;
                // TryAdd records 1 for a first kill. Later kills increment the existing count.
                if (!SaveData.EntityKills.TryAdd(entityName, 1))
                {
                    SaveData.EntityKills[entityName] += 1;
                }

                POBRunAnalyticsTracker.RecordHostileKilled(info.TargetCore);
                POBAchievements.AddCounter("Enemy.Killed", 1);
                POBAchievements.RecordBossKilled(entityName);

                // 击杀 Lin 最终体时检查是否持有钱袋遗物
                if (entityName == "Formal_Lin_Boss")
                {
                    var relicInventory = Player.Instance.Inventory?.RelicInventory;
                    if (relicInventory != null)
                    {
                        foreach (var relic in relicInventory.Relics)
                        {
                            if (relic != null)
                            {
                                // Either relic ID is enough, and the search stops at the first
                                // match.
                                if (relic.ID == "Relic_11" || relic.ID == "Relic_11_1")
                                {
                                    POBAchievements.Unlock(SpecialAchievementType.LinCoinpurseKill);
                                    break;
                                }
                            }
                        }
                    }
                }

                // Requires a boss target, a DamageInfo source, and the player currently in the
                // slide state.
                if (info.TargetCore.EntityData.DefaultType == EntityType.BossEnemy && info.Source is DamageInfo && Player.Instance != null && Player.Instance.StateMachine.CurrentState == Player.Instance.SlideState)
                {
                    POBAchievements.Unlock(SpecialAchievementType.SlideKillBoss);
                }
                ShowDefeatCG.Trigger(info.TargetCore.EntityData.NpcName);
            });
        }

        private static void HandleClassGrowthAfterEnterRoom(LevelType levelType, RoomConfig roomConfig, int totalRoomCount, string roomName)
        {
            var player = Player.Instance;
            // These checks use Unity object truthiness, so destroyed objects fail them as well as
            // null ones.
            if (!player || !player.IsGameplayRuntimeActive || !player.Core)
            {
                return;
            }

            ClassGrowthSelectionService.TryOpenAllPending(player.Core);
        }

        private void HandleOnFinishGame()
        {
            // Weekly challenge completions do not count as finishes and leave the killer
            // unchanged.
            if (POBSceneManager.CurrentRunMode == GameRunMode.WeeklyChallenge)
            {
                return;
            }

            EnsureLoadedForCurrentSlot();
            SaveData.FinishTimes += 1;
            SetKiller(string.Empty);
        }

        public static bool CheckProgress(ProgressInfo info)
        {
            EnsureLoadedForCurrentSlot();
            if (SaveData == null)
            {
                return false;
            }

            // All three conditions must hold. An empty UnlockRoomName skips the room check.
            return SaveData.HighestLevelType >= info.UnlockLevel
            && SaveData.HighestTotalRoomProgress >= info.UnlockRoomCount
            && (string.IsNullOrEmpty(info.UnlockRoomName) || SaveData.UnlockRooms.Contains(info.UnlockRoomName));
        }
    }
}
