/*
 * Runs the combat flow of a room: it stores spawn-point groups registered under a root transform,
 * spawns entities from them asynchronously, tracks which hostile cores still block the battle, and
 * decides when the battle is over. RegisterSpawnPoints fills the static group table.
 * SpawnRegisteredEntities and SpawnWeeklyTowerEntities use it up, count themselves as pending
 * batches while they await loads, and record each spawned hostile as blocking. Core death and
 * disable events untrack those cores and call TryFinishBattleIfCleared. That method calls
 * FinishCore once nothing is pending, unspent or alive. FinishCore broadcasts the result once per
 * room, and room exit or restart clears the state and bumps counters so that stale async runs
 * stop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using DG.Tweening;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.FSMSystem;
using DALROVO.POBUtilities;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Almost all state is static, so the spawn helpers work without an instance. Event
    /// subscriptions and finishing a battle still need the live singleton instance, which is
    /// reached through MonoSingleton&lt;BattleManager&gt;.Instance.
    /// </summary>
    public class BattleManager : MonoSingleton<BattleManager>
    {
        /// <summary>
        /// Keyed by the root passed to RegisterSpawnPoints. Each list entry is one direct child of
        /// that root that had at least one spawnable point. A root whose list becomes empty is
        /// removed, so ContainsKey means some groups are still unspent.
        /// </summary>
        static Dictionary<Transform, List<SpawnPointGroup>> entitiesToSpawn = new();
        /// <summary>
        /// Holds every core passed to TrackSpawnedEntity, of any entity type. Entries are removed
        /// in UntrackBlockingBattleEntity and by Clear.
        /// </summary>
        static HashSet<Core> managerSpawnedEntity = new();
        /// <summary>
        /// Holds only Enemy and BossEnemy cores. While any of them is still active,
        /// HasActiveBattleEntities returns true and the battle cannot finish normally.
        /// </summary>
        static HashSet<Core> blockingBattleEntities = new();

        private static bool isApplicationQuitting = false;
        private static bool _spawnCountDirty = true;
        /// <summary>
        /// Incremented on every room exit. Async spawn runs capture it at start, so re-entering a
        /// room with the same name still counts as a different visit.
        /// </summary>
        private static int roomExitVersion = 0;
        /// <summary>
        /// Set when a hostile is tracked with autoFinishHostileEncounter. It lets rooms that are
        /// not count-time rooms finish automatically once cleared.
        /// </summary>
        private static bool hasAutoFinishHostileEncounterInCurrentRoom = false;
        /// <summary>
        /// Number of spawn runs currently in flight. It counts as an active battle, so a room whose
        /// living enemies are all dead does not finish while more are still loading.
        /// </summary>
        private static int pendingBlockingSpawnBatches = 0;
        /// <summary>
        /// Bumped by Clear and HandleRestart, which also reset the pending count to zero. A run
        /// started under an older generation neither decrements the new count nor keeps spawning.
        /// </summary>
        private static int pendingBlockingSpawnGeneration = 0;

        private static int _cachedSpawnCount;
        private static BattleRoomContext currentBattleRoomContext;
        /// <summary>
        /// Guards FinishCore so the finish broadcast happens at most once per room. It is reset on
        /// room exit, or by ForceEndBattle with resetBattleFinish.
        /// </summary>
        private static bool battleFinished = false;
        /// <summary>
        /// Token source for DelayedBattleCheck. It is replaced on every boss death and cancelled on
        /// room exit or restart.
        /// </summary>
        private CancellationTokenSource _battleCts;

        /// <summary>
        /// Total number of spawn points across all registered groups, recomputed only after
        /// entitiesToSpawn has changed.
        /// </summary>
        public static int ToSpawnEntitiesCount
        {
            get
            {
                if (_spawnCountDirty)
                {
                    _cachedSpawnCount = CalculateSpawnCount();
                    _spawnCountDirty = false;
                }
                return _cachedSpawnCount;
            }
        }

        /// <summary>
        /// Sums every group of every root. For example, one root with groups of 3 and 2 points plus
        /// another root with one group of 1 point gives 6.
        /// </summary>
        private static int CalculateSpawnCount()
        {
            int count = 0;
            foreach (var groups in entitiesToSpawn.Values)
            {
                foreach (var group in groups)
                {
                    count += group.SpawnPoints.Count;
                }
            }

            return count;
        }

        /// <summary>
        /// Read through on every access, so it always follows whatever BattleConfig.Current is at
        /// that moment.
        /// </summary>
        private static BattleConfig config => BattleConfig.Current;

        /// <summary>
        /// Raised by FinishCore right after OnBattleFinishDetailed, and only when battleFinished
        /// goes from false to true.
        /// </summary>
        public static event Action OnFinishBattle;
        public static event Action<BattleFinishSignal> OnBattleFinishDetailed;
        /// <summary>
        /// Written only by CaptureResultSnapshot, which runs for count-time rooms.
        /// </summary>
        public static BattleResultSnapshot LastResult { get; private set; }

        /// <summary>
        /// Runs at SubsystemRegistration, before the first scene loads in a play session, so these
        /// statics do not carry over from an earlier session when the domain is not reloaded.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticState()
        {
            isApplicationQuitting = false;
            pendingBlockingSpawnBatches = 0;
            pendingBlockingSpawnGeneration = 0;
        }

        void OnEnable()
        {
            // The quitting flag is cleared again when the manager is enabled. Removing the handler
            // before adding it keeps a repeated enable from subscribing it twice.
            isApplicationQuitting = false;
            Application.quitting -= HandleApplicationQuitting;
            Application.quitting += HandleApplicationQuitting;
            POBSceneManager.OnExitRoom += HandleExitRoom;
            Core.OnCoreDeath += HandleEntityDeath;
            Core.OnCoreDisable += HandleEntityDisable;
            Core.OnCoreEnable += HandleEntityEnable;
            BaseEvent<RestartGameEvent>.Register(HandleRestart);
        }

        void OnDisable()
        {
            Application.quitting -= HandleApplicationQuitting;
            POBSceneManager.OnExitRoom -= HandleExitRoom;
            Core.OnCoreDeath -= HandleEntityDeath;
            Core.OnCoreDisable -= HandleEntityDisable;
            Core.OnCoreEnable -= HandleEntityEnable;
            BaseEvent<RestartGameEvent>.Unregister(HandleRestart);
        }

        /// <summary>
        /// 注册生成点，参数为生成点的根节点
        /// </summary>
        public static void RegisterSpawnPoints(Transform parent)
        {
            if (!parent)
            {
                Debug.LogWarning("parent is null");
                return;
            }

            // Creates the list only when the parent is new, so groups from an earlier call stay in
            // place.
            if (!entitiesToSpawn.TryGetValue(parent, out _))
            {
                entitiesToSpawn[parent] = new List<SpawnPointGroup>();
            }

            foreach (Transform child in parent)
            {
                var components = child.GetComponentsInChildren<MonoBehaviour>();
                var groupPoints = new List<IRoomSpawnPoint>();

                foreach (var component in components)
                {
                    if (component is IRoomSpawnPoint point && point.CanSpawn)
                    {
                        point.Preload();
                        groupPoints.Add(point);
                    }
                }

                if (groupPoints.Count > 0)
                {
                    entitiesToSpawn[parent].Add(new SpawnPointGroup(child, groupPoints));
                }
            }

            // A root without any usable group is dropped, which keeps the rule that every key has
            // work left.
            if (entitiesToSpawn[parent].Count == 0)
            {
                entitiesToSpawn.Remove(parent);
            }

            _spawnCountDirty = true;
        }

        /// <summary>
        /// 取消注册生成点，参数为生成点的根节点
        /// </summary>
        public static void UnRegisterSpawnPoints(Transform parent)
        {
            entitiesToSpawn.Remove(parent);
            _spawnCountDirty = true;
        }

        /// <summary>
        /// Checks only index 0 of each group, in registration order, and returns the first one that
        /// is valid. When it returns false for a non-null parent, position is left at the parent's
        /// position.
        /// </summary>
        public static bool TryGetFirstRegisteredSpawnPosition(Transform parent, out Vector3 position)
        {
            position = parent ? parent.position : Vector3.zero;
            if (!parent)
            {
                return false;
            }

            if (!entitiesToSpawn.TryGetValue(parent, out var groups) || groups == null || groups.Count == 0)
            {
                return false;
            }

            foreach (var group in groups)
            {
                if (group?.SpawnPoints == null || group.SpawnPoints.Count == 0)
                {
                    continue;
                }

                var point = group.SpawnPoints[0];
                if (!IsValidSpawnPoint(point))
                {
                    continue;
                }

                position = point.SpawnTransform.position;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Looks up the EntityBase anywhere under obj and passes it on. A missing obj returns
        /// false.
        /// </summary>
        public static bool SpawnExtraEntity(GameObject obj, Vector3 pos, EntityType entityType)
        {
            if (!obj)
            {
                return false;
            }

            var entityBase = obj.GetComponentInChildren<EntityBase>();
            return SpawnExtraEntity(entityBase, pos, entityType);
        }

        /// <summary>
        /// Spawns through the entity pool and gives the entity the type, with the manager's own
        /// transform as its group. It never calls TrackSpawnedEntity, so these extras do not hold
        /// up the finish check through blockingBattleEntities.
        /// </summary>
        public static bool SpawnExtraEntity(EntityBase entityBase, Vector3 pos, EntityType entityType)
        {
            if (!entityBase)
            {
                return false;
            }

            var spawnedEntity = AssetsManager.Spawn(entityBase, pos, PoolType.Entity, false);
            if (spawnedEntity)
            {
                spawnedEntity.SetEntityType(entityType, MonoSingleton<BattleManager>.Instance.transform, false);
                POBRunAnalyticsTracker.RecordHostileSpawned(spawnedEntity.Core, entityType);
            }

            return true;
        }

        /// <summary>
        /// Spawns one group of the root: the first group, or a random one. Each valid point loads
        /// its named prefab at its own position or at customPos, gets the type and HUD mode, is
        /// tracked, and is reported through onSpawned. With remove, the used group (or the whole
        /// root for bosses) is then dropped and a finish check runs.
        /// </summary>
        public static async UniTask SpawnRegisteredEntities(
            Transform group,
            EntityType type = EntityType.Enemy,
            bool randomSpawn = false,
            bool remove = true,
            Vector3? customPos = null,
            EntityHudMode hudMode = EntityHudMode.Auto,
            Action<Core> onSpawned = null,
            bool autoFinishHostileEncounter = false)
        {
            // The context is captured at the start so every later staleness check compares against
            // the room this run began in.
            CaptureBattleRoomContext();
            string originRoomName = currentBattleRoomContext.IsValid ? currentBattleRoomContext.RoomName : POBSceneManager.CurrentRoomName;
            int originRoomExitVersion = roomExitVersion;
            // Only Enemy and BossEnemy runs trigger finish checks when their groups are removed.
            bool countsTowardBlockingTotal = type == EntityType.Enemy || type == EntityType.BossEnemy;
            int spawnBatchGeneration = pendingBlockingSpawnGeneration;

            // A run is stale after a Clear or restart (generation changed), after a move to a room
            // with another name, or after any room exit, even if the player comes back to a room
            // with the same name.
            bool IsStaleRun()
            {
                return spawnBatchGeneration != pendingBlockingSpawnGeneration ||
                       !IsCurrentRoom(originRoomName) ||
                       originRoomExitVersion != roomExitVersion;
            }

            if (isApplicationQuitting || !Application.isPlaying)
            {
                return;
            }

            if (!group)
            {
                Debug.LogWarning("SpawnRegisteredEntities: group is null");
                return;
            }

            // A root with no groups returns before the pending counter is touched, so it never
            // looks like an active battle.
            if (!entitiesToSpawn.ContainsKey(group) || entitiesToSpawn[group] == null || entitiesToSpawn[group].Count == 0)
            {
                return;
            }

            // Random.Range with integers excludes the maximum, so the index always lies between 0
            // and Count minus 1.
            var spawnGroup = randomSpawn
                ? entitiesToSpawn[group][UnityEngine.Random.Range(0, entitiesToSpawn[group].Count)]
                : entitiesToSpawn[group][0];

            // A selected group with no points is logged. With remove it drops the whole root, not
            // just this group, and still runs a finish check for hostile types.
            if (spawnGroup?.SpawnPoints == null || spawnGroup.SpawnPoints.Count == 0)
            {
                Debug.LogWarning("Selected group or its spawn points are null/empty.");

                if (remove)
                {
                    entitiesToSpawn.Remove(group);
                    _spawnCountDirty = true;
                    if (countsTowardBlockingTotal && IsCurrentRoom(originRoomName))
                    {
                        var mgr = MonoSingleton<BattleManager>.Instance;
                        if (mgr) mgr.TryFinishBattleIfCleared("SpawnRegisteredEntities");
                    }
                }
                return;
            }

            // Passed by reference into ResolveSpawnHudMode so that only the first Auto boss of
            // this run keeps the boss HUD.
            bool firstAutoBossUsesBossHud = true;
            // Incremented before the first await, so while entities are loading
            // HasActiveBattleEntities reports the battle as still running.
            pendingBlockingSpawnBatches++;
            try
            {
                foreach (var point in spawnGroup.SpawnPoints)
                {
                    if (!IsValidSpawnPoint(point)) continue;

                    // Checked before each load so a stale run stops without spawning more. The
                    // return still passes through finally.
                    if (IsStaleRun())
                    {
                        return;
                    }

                    // With customPos set, every entity in the group appears at that same position.
                    var myPos = customPos ?? point.SpawnTransform.position;

                    string myEntityName = point.EntityName();
                    if (string.IsNullOrEmpty(myEntityName)) continue;

                    var entityInstance = await EntityUtility.SpawnFromPrefabNameAsync(myEntityName, myPos);
                    if (!entityInstance)
                    {
                        Debug.LogWarning($"[BattleManager] SpawnFromPrefabNameAsync 返回 null: {myEntityName}");
                        continue;
                    }

                    // The room may have changed during the await. If so, the new entity goes back
                    // to the pool and the run ends.
                    if (ReturnIfStaleRoom(entityInstance, originRoomName, originRoomExitVersion))
                    {
                        return;
                    }

                    entityInstance.SetEntityType(type, group, true);
                    entityInstance.Core.SetHudMode(ResolveSpawnHudMode(type, hudMode, ref firstAutoBossUsesBossHud));
                    var spawnedCore = entityInstance.Core;
                    if (spawnedCore)
                    {
                        TrackSpawnedEntity(spawnedCore, type, autoFinishHostileEncounter);
                        onSpawned?.Invoke(spawnedCore);
                    }

                    // Extras are considered only for plain enemies at their own points. A failed
                    // extra load skips to the next point. An extra uses hudMode as given rather
                    // than the resolved boss HUD mode.
                    if (ShouldSpawnNewEndlessExtraEnemy(type, customPos) &&
                        point.TryGetExtraSpawnEntityName(myPos, out var extraPos, out var extraPrefabName))
                    {
                        var extraEntity = await EntityUtility.SpawnFromPrefabNameAsync(extraPrefabName, extraPos);
                        if (!extraEntity)
                        {
                            Debug.LogWarning($"[BattleManager] Extra SpawnFromPrefabNameAsync 返回 null: {extraPrefabName}");
                            continue;
                        }

                        if (ReturnIfStaleRoom(extraEntity, originRoomName, originRoomExitVersion))
                        {
                            return;
                        }

                        extraEntity.SetEntityType(type, group, true);
                        extraEntity.Core.SetHudMode(hudMode);
                        var extraSpawnedCore = extraEntity.Core;
                        if (extraSpawnedCore)
                        {
                            TrackSpawnedEntity(extraSpawnedCore, type, autoFinishHostileEncounter);
                            onSpawned?.Invoke(extraSpawnedCore);
                        }

                        LogNewEndlessExtraSpawn(extraPrefabName, myPos, extraPos);
                    }
                }
            }
            finally
            {
                // The counter is decremented only when the generation is unchanged. After a Clear
                // it was reset to zero for the new generation, and Math.Max keeps it from going
                // below zero.
                bool ownsPendingBatch = spawnBatchGeneration == pendingBlockingSpawnGeneration;
                if (ownsPendingBatch)
                {
                    pendingBlockingSpawnBatches = Math.Max(0, pendingBlockingSpawnBatches - 1);
                }
            }

            // Reached only when the loop ends normally, because stale returns inside the try skip
            // this block. A boss run removes the whole root, including groups it never used.
            if (type == EntityType.BossEnemy && remove)
            {
                entitiesToSpawn.Remove(group);
                _spawnCountDirty = true;
                if (countsTowardBlockingTotal && IsCurrentRoom(originRoomName))
                {
                    var mgr = MonoSingleton<BattleManager>.Instance;
                    if (mgr) mgr.TryFinishBattleIfCleared("SpawnRegisteredEntities");
                }
            }
            else if (remove)
            {
                // Other types remove only the group they used. For example, a root with 3 groups
                // keeps 2 after one run, so ToSpawnEntitiesCount stays above zero and the finish
                // check waits for the rest.
                if (entitiesToSpawn.TryGetValue(group, out var groups))
                {
                    groups.Remove(spawnGroup);
                    _spawnCountDirty = true;
                    if (groups.Count == 0) entitiesToSpawn.Remove(group);
                    if (countsTowardBlockingTotal && IsCurrentRoom(originRoomName))
                    {
                        var mgr = MonoSingleton<BattleManager>.Instance;
                        if (mgr) mgr.TryFinishBattleIfCleared("SpawnRegisteredEntities");
                    }
                }
            }
        }

        /// <summary>
        /// Does nothing unless diagnostics are on. The event records the extra prefab's name and
        /// the current cycle count.
        /// </summary>
        private static void LogNewEndlessExtraSpawn(string extraPrefabName, Vector3 origin, Vector3 extraPos)
        {
            if (!EndlessCardCountDiagnostics.Enabled)
            {
                return;
            }

            EndlessCardCountDiagnostics.RecordRuntimeEvent(
                EndlessCardCountDiagnosticRoute.ExtraSpawn,
                $"[Endless][ExtraSpawn] enemy={extraPrefabName}, cycle={EndlessCycleTracker.CycleCount}");
        }

        /// <summary>
        /// Starts a spawn only when the number of active entities of that type under parent is at
        /// most minEntity. For example, with minEntity 1, two alive skips the spawn and one alive
        /// spawns. The run is fire-and-forget, with remove set.
        /// </summary>
        public static void SpawnRegisteredEntitiesAt(Transform parent, EntityType type = EntityType.Enemy, int minEntity = 1, bool randomSpawn = false)
        {
            if (isApplicationQuitting)
            {
                return;
            }

            if (CoreManager.CheckActiveEntities(parent, type) > minEntity)
            {
                return;
            }

            SpawnRegisteredEntities(parent, type, randomSpawn, true).Forget();
        }

        /// <summary>
        /// Public entry that uses EntityUtility.SpawnFromEntityNameAsync as the loader.
        /// </summary>
        public static UniTask<Core> SpawnWeeklyTowerEntities(
            Transform group,
            Transform roomRoot,
            Rect spawnArea,
            IReadOnlyList<WeeklyTowerEntitySpawnSnapshot> spawns,
            uint layoutSeed,
            int layoutVersion)
        {
            return SpawnWeeklyTowerEntities(
                group,
                roomRoot,
                spawnArea,
                spawns,
                layoutSeed,
                layoutVersion,
                EntityUtility.SpawnFromEntityNameAsync);
        }

        /// <summary>
        /// Lays out one position per spawn entry inside spawnArea from the seed and version, and
        /// converts each to world space through roomRoot. It then loads the entries in order and
        /// tracks each one as a blocking hostile with auto-finish. It returns the first boss core,
        /// otherwise the first core spawned, or null.
        /// </summary>
        internal static async UniTask<Core> SpawnWeeklyTowerEntities(
            Transform group,
            Transform roomRoot,
            Rect spawnArea,
            IReadOnlyList<WeeklyTowerEntitySpawnSnapshot> spawns,
            uint layoutSeed,
            int layoutVersion,
            Func<string, Vector3, Task<EntityBase>> spawnEntity)
        {
            // Bad input invalidates the challenge attempt and force-ends the battle, clearing
            // registrations without resetting the finish flag.
            if (!group || !roomRoot || spawns == null || spawns.Count == 0)
            {
                var reason = "Weekly tower spawn requires a group, room root, and at least one entity.";
                Debug.LogError("[WeeklyTower] " + reason);
                WeeklyTowerChallengeRuntime.InvalidateCurrentAttempt(reason);
                if (MonoSingleton<BattleManager>.Instance)
                {
                    MonoSingleton<BattleManager>.Instance.ForceEndBattle(true, false);
                }
                return null;
            }

            // Positions line up with spawn entries by index, so entry i is placed at positions[i].
            var positions = new List<Vector3>(spawns.Count);
            try
            {
                var localPositions = WeeklyTowerSpawnLayout.Generate(
                    spawnArea,
                    spawns.Count,
                    layoutSeed,
                    layoutVersion);
                foreach (var localPosition in localPositions)
                {
                    // Layout coordinates are local x and y with z set to 0, transformed by the
                    // room root.
                    positions.Add(roomRoot.TransformPoint(
                        new Vector3(localPosition.x, localPosition.y, 0f)));
                }
            }
            catch (Exception exception)
            {
                Debug.LogError("[WeeklyTower] " + exception.Message);
                WeeklyTowerChallengeRuntime.InvalidateCurrentAttempt(exception.Message);
                if (MonoSingleton<BattleManager>.Instance)
                {
                    MonoSingleton<BattleManager>.Instance.ForceEndBattle(true, false);
                }
                return null;
            }

            // The context is captured only when none is held yet, unlike SpawnRegisteredEntities,
            // which always captures it again.
            if (!currentBattleRoomContext.IsValid) CaptureBattleRoomContext();
            string originRoomName = currentBattleRoomContext.IsValid
                ? currentBattleRoomContext.RoomName
                : POBSceneManager.CurrentRoomName;
            int originRoomExitVersion = roomExitVersion;
            int spawnBatchGeneration = pendingBlockingSpawnGeneration;

            bool IsStaleRun()
            {
                return spawnBatchGeneration != pendingBlockingSpawnGeneration ||
                       !IsCurrentRoom(originRoomName) ||
                       originRoomExitVersion != roomExitVersion;
            }

            Core firstBoss = null;
            Core firstEntity = null;
            int spawnedCount = 0;
            bool completedSpawnBatch = false;

            pendingBlockingSpawnBatches++;
            try
            {
                for (int index = 0; index < spawns.Count; index++)
                {
                    var spawn = spawns[index];
                    EntityBase entity;
                    try
                    {
                        // Loader exceptions are handled per entity. If the run has gone stale by
                        // then it ends, otherwise the entity is logged and skipped.
                        entity = await spawnEntity(spawn.EntityId, positions[index]);
                    }
                    catch (Exception exception)
                    {
                        if (IsStaleRun()) return null;
                        Debug.LogError($"[WeeklyTower] Entity spawn threw for {spawn.EntityId} (#{spawn.SpawnIndex}): {exception.Message}");
                        continue;
                    }

                    if (IsStaleRun())
                    {
                        // A result that arrives after the room went stale is returned to the pool
                        // before the run ends.
                        if (entity) AssetsManager.ReturnObjectToPool(entity.gameObject);
                        return null;
                    }

                    if (!entity)
                    {
                        Debug.LogError($"[WeeklyTower] Entity spawn failed: {spawn.EntityId} (#{spawn.SpawnIndex}).");
                        continue;
                    }

                    // Uses the entity data's default type only when it is Enemy or BossEnemy, and
                    // falls back to Enemy otherwise. Every spawned tower entity therefore blocks
                    // the battle.
                    var type = entity.entityData && (entity.entityData.DefaultType == EntityType.Enemy ||
                                                      entity.entityData.DefaultType == EntityType.BossEnemy)
                        ? entity.entityData.DefaultType
                        : EntityType.Enemy;
                    entity.SetEntityType(type, group, true);
                    var core = entity.Core;
                    if (!core)
                    {
                        continue;
                    }

                    if (type == EntityType.BossEnemy)
                    {
                        // The first boss gets the Auto HUD. Later bosses and all non-boss entities
                        // get the local stats bar.
                        core.SetHudMode(firstBoss ? EntityHudMode.LocalStatsBar : EntityHudMode.Auto);
                        if (firstBoss == null) firstBoss = core;
                    }
                    else
                    {
                        core.SetHudMode(EntityHudMode.LocalStatsBar);
                    }

                    // autoFinish is true, so a room that is not a count-time room can still finish
                    // automatically once these are gone.
                    TrackSpawnedEntity(core, type, true);
                    if (firstEntity == null) firstEntity = core;
                    spawnedCount++;
                }

                if (IsStaleRun()) return null;
                // A partial spawn invalidates the attempt, but the batch still counts as completed
                // and the spawned entities stay in play.
                if (spawnedCount != spawns.Count)
                {
                    string reason = $"Weekly tower spawned only {spawnedCount}/{spawns.Count} configured enemies; reward settlement is blocked.";
                    Debug.LogError("[WeeklyTower] " + reason);
                    WeeklyTowerChallengeRuntime.InvalidateCurrentAttempt(reason);
                }
                completedSpawnBatch = true;
            }
            finally
            {
                bool ownsPendingBatch = spawnBatchGeneration == pendingBlockingSpawnGeneration;
                if (ownsPendingBatch)
                {
                    pendingBlockingSpawnBatches = Math.Max(0, pendingBlockingSpawnBatches - 1);
                }

                // Death events during the loop saw a pending batch and could not finish the
                // battle. This check covers the case where everything spawned has already died by
                // the end of the batch.
                if (ownsPendingBatch &&
                    completedSpawnBatch &&
                    spawnedCount > 0 &&
                    IsCurrentRoom(originRoomName) &&
                    originRoomExitVersion == roomExitVersion)
                {
                    var manager = MonoSingleton<BattleManager>.Instance;
                    if (manager)
                    {
                        manager.TryFinishBattleIfCleared("SpawnWeeklyTowerEntities");
                    }
                }
            }

            // Runs after finally. If nothing spawned in a still-current run, the battle is
            // force-ended.
            if (spawnedCount == 0 && !IsStaleRun() && MonoSingleton<BattleManager>.Instance)
            {
                MonoSingleton<BattleManager>.Instance.ForceEndBattle(true, false);
            }

            // Uses Unity's overloaded bool, so a destroyed boss core falls back to the first
            // entity.
            return firstBoss ? firstBoss : firstEntity;
        }

        /// <summary>
        /// Captures the context first so the finish signal names the current room. clearToSpawn
        /// wipes registrations and tracking and makes in-flight runs stale. resetBattleFinish lets
        /// a later finish happen again in the same room.
        /// </summary>
        public void ForceEndBattle(bool clearToSpawn = true, bool resetBattleFinish = false)
        {
            CaptureBattleRoomContext();

            if (clearToSpawn)
            {
                Clear();
            }

            FinishCore(BattleFinishReason.Forced);
            if (resetBattleFinish)
            {
                battleFinished = false;
            }
        }

        private static void HandleApplicationQuitting()
        {
            isApplicationQuitting = true;
        }

        /// <summary>
        /// Sets battleFinished, so no finish happens until a room exit resets it. The generation
        /// bump makes in-flight runs stop without touching the counter that was just reset to zero.
        /// </summary>
        private void HandleRestart()
        {
            _battleCts?.Cancel();
            _battleCts?.Dispose();
            _battleCts = null;
            battleFinished = true;
            currentBattleRoomContext = default;
            hasAutoFinishHostileEncounterInCurrentRoom = false;
            pendingBlockingSpawnBatches = 0;
            pendingBlockingSpawnGeneration++;
        }

        /// <summary>
        /// Stops the game timer before reading it, so BattleTime and TotalTime are frozen values.
        /// IsValid marks the snapshot as taken.
        /// </summary>
        private void CaptureResultSnapshot()
        {
            GameTimer.Instance.StopTimer();
            LastResult = new BattleResultSnapshot
            {
                BattleTime = GameTimer.Instance.BattleTimer,
                TotalTime = GameTimer.Instance.TotalTimer,
                RoundKills = GameProgressManager.SaveData.RoundKills,
                IsValid = true
            };
        }

        /// <summary>
        /// Assigns a live render depth only to non-player cores that have a root and are summons or
        /// have an EntityBase anywhere below, including inactive children.
        /// </summary>
        private static void HandleEntityEnable(Core core)
        {
            if (!UsesGameplayRenderDepth(core))
            {
                return;
            }

            GameplayRenderDepthPolicy.AssignLiveDepth(core.Root.transform);
        }

        private static bool UsesGameplayRenderDepth(Core core)
        {
            if (!core || core.IsPlayer || !core.Root)
            {
                return false;
            }

            return core.EntityType == EntityType.Summon ||
                   core.Root.GetComponentInChildren<EntityBase>(true) != null;
        }

        /// <summary>
        /// The depth is always released. A finish check follows only for a tracked, non-friendly
        /// hostile whose health has reached zero. A hostile disabled while still alive is untracked
        /// but triggers no check by itself.
        /// </summary>
        void HandleEntityDisable(Core core)
        {
            if (core && core.Root)
            {
                GameplayRenderDepthPolicy.ReleaseLiveDepth(core.Root.transform);
            }

            if (!UntrackBlockingBattleEntity(core))
            {
                return;
            }

            if (core.IsFriendly) return;
            if (!IsBattleEntityDead(core)) return;
            EndlessKillDiagnostics.MeasureBattle(() => TryFinishBattleIfCleared("HandleEntityDisable"));
        }

        /// <summary>
        /// Endless rooms return before any untracking. A boss death also starts the delayed safety
        /// check. Every other core is untracked, and non-friendly ones trigger a finish check.
        /// </summary>
        void HandleEntityDeath(Core core)
        {
            // 无尽房间不使用此机制
            var room = POBSceneManager.CurrentRoom;
            if (room && room.RoomConfig.RoomType == RoomType.EndlessRoom)
            {
                return;
            }

            if (core.EntityType == EntityType.BossEnemy)
            {
                CaptureBattleRoomContext();
                DelayedBattleCheck().Forget();
            }

            UntrackBlockingBattleEntity(core);

            if (core.IsFriendly) return;
            EndlessKillDiagnostics.MeasureBattle(() => TryFinishBattleIfCleared("HandleEntityDeath"));
        }

        /// <summary>
        /// Each call cancels the previous timer, so only the latest boss death's check runs. After
        /// 3000 ms it logs diagnostics if the battle is unfinished and the room name is unchanged.
        /// After 5000 ms more it force-ends unless battle entities remain.
        /// </summary>
        private async UniTaskVoid DelayedBattleCheck()
        {
            _battleCts?.Cancel();
            _battleCts?.Dispose();
            _battleCts = new CancellationTokenSource();
            var token = _battleCts.Token;

            if (!currentBattleRoomContext.IsValid) CaptureBattleRoomContext();
            string originRoom = currentBattleRoomContext.IsValid ? currentBattleRoomContext.RoomName : POBSceneManager.CurrentRoomName;

            try
            {
                // Cancellation throws OperationCanceledException, which the empty catch below
                // absorbs.
                await UniTask.Delay(3000, cancellationToken: token);

                if (battleFinished) return;
                if (POBSceneManager.CurrentRoomName != originRoom)
                {
                    Debug.LogWarning("[BattleManager] 房间已切换，取消延迟战斗检查");
                    return;
                }

                LogBattleDiagnostics("3秒检查");

                await UniTask.Delay(5000, cancellationToken: token);

                if (battleFinished) return;
                if (POBSceneManager.CurrentRoomName != originRoom)
                {
                    Debug.LogWarning("[BattleManager] 房间已切换，取消延迟战斗检查");
                    return;
                }

                if (HasActiveBattleEntities())
                {
                    Debug.LogWarning("[BattleManager] Boss safety check skipped because battle entities remain");
                    return;
                }

                Debug.LogWarning("[BattleManager] Boss 死亡 8 秒后战斗仍未结束，强制结束战斗");
                LogBattleDiagnostics("强制结束");
                ForceEndBattle();
            }
            catch (OperationCanceledException) { }
        }

        /// <summary>
        /// Three things keep a battle alive: runs still in flight, unspent spawn points, and live
        /// tracked hostiles. For example, all enemies dead with one group still registered returns
        /// true.
        /// </summary>
        private static bool HasActiveBattleEntities()
        {
            if (pendingBlockingSpawnBatches > 0)
            {
                return true;
            }

            if (ToSpawnEntitiesCount > 0)
            {
                return true;
            }

            return HasTrackedBlockingBattleEntities();
        }

        /// <summary>
        /// Every core is recorded in managerSpawnedEntity, but only Enemy and BossEnemy become
        /// blocking.
        /// </summary>
        private static void TrackSpawnedEntity(Core core, EntityType type, bool autoFinishHostileEncounter)
        {
            if (!core)
            {
                return;
            }

            managerSpawnedEntity.Add(core);

            if (type != EntityType.Enemy && type != EntityType.BossEnemy)
            {
                return;
            }

            blockingBattleEntities.Add(core);
            if (autoFinishHostileEncounter)
            {
                hasAutoFinishHostileEncounterInCurrentRoom = true;
            }
        }

        /// <summary>
        /// Returns true only when the core was in the blocking set. HandleEntityDisable uses that
        /// to ignore cores that are not battle entities.
        /// </summary>
        private static bool UntrackBlockingBattleEntity(Core core)
        {
            if (!core)
            {
                return false;
            }

            managerSpawnedEntity.Remove(core);
            return blockingBattleEntities.Remove(core);
        }

        public static bool IsTrackedBlockingBattleEntity(Core core)
        {
            return core && blockingBattleEntities.Contains(core);
        }

        /// <summary>
        /// Destroyed or inactive cores are pruned before counting, so an entity deactivated without
        /// a disable event still stops blocking here.
        /// </summary>
        private static bool HasTrackedBlockingBattleEntities()
        {
            CleanupTrackedBlockingBattleEntities();
            return blockingBattleEntities.Count > 0;
        }

        /// <summary>
        /// A core without a Stats component never counts as dead.
        /// </summary>
        private static bool IsBattleEntityDead(Core core)
        {
            return core && core.TryGetCoreComponent<Stats>(out var stats) && stats.Health.CurrentValue <= 0f;
        }

        private static void CleanupTrackedBlockingBattleEntities()
        {
            blockingBattleEntities.RemoveWhere(core => !core || !core.gameObject.activeInHierarchy);
        }

        /// <summary>
        /// A null or empty name never matches, so a run that captured no room name is always stale.
        /// </summary>
        private static bool IsCurrentRoom(string roomName)
        {
            return !string.IsNullOrEmpty(roomName) && POBSceneManager.CurrentRoomName == roomName;
        }

        /// <summary>
        /// Returns false while the room and exit version still match. Otherwise it returns the
        /// entity to the pool and reports true so the caller stops.
        /// </summary>
        private static bool ReturnIfStaleRoom(EntityBase entity, string originRoomName, int originRoomExitVersion)
        {
            if (IsCurrentRoom(originRoomName) && originRoomExitVersion == roomExitVersion)
            {
                return false;
            }

            if (entity)
            {
                AssetsManager.ReturnObjectToPool(entity.gameObject);
            }

            return true;
        }

        /// <summary>
        /// Finishes only if all of these hold: the battle is not already finished, a room context
        /// exists, the room is count-time or had an auto-finish encounter, the room is not endless,
        /// and nothing is still active.
        /// </summary>
        private void TryFinishBattleIfCleared(string phase)
        {
            if (battleFinished)
            {
                return;
            }

            if (!currentBattleRoomContext.IsValid)
            {
                CaptureBattleRoomContext();
            }

            if (!currentBattleRoomContext.IsValid)
            {
                return;
            }

            if (!currentBattleRoomContext.IsCountTimeRoom && !hasAutoFinishHostileEncounterInCurrentRoom)
            {
                return;
            }

            // 无尽模式：禁止自动胜利
            if (currentBattleRoomContext.RoomType == RoomType.EndlessRoom)
            {
                return;
            }

            if (HasActiveBattleEntities())
            {
                return;
            }

            if (phase == "SpawnRegisteredEntities")
            {
                LogBattleDiagnostics("SpawnRegisteredEntities 清空补结算");
            }

            Finish();
        }

        /// <summary>
        /// Non-boss types and modes other than Auto pass through unchanged. For a boss with Auto,
        /// the first call returns Auto and clears the flag, and every later call returns
        /// LocalStatsBar.
        /// </summary>
        private static EntityHudMode ResolveSpawnHudMode(EntityType type, EntityHudMode requestedMode, ref bool firstAutoBossUsesBossHud)
        {
            if (type != EntityType.BossEnemy || requestedMode != EntityHudMode.Auto)
            {
                return requestedMode;
            }

            if (firstAutoBossUsesBossHud)
            {
                firstAutoBossUsesBossHud = false;
                return EntityHudMode.Auto;
            }

            return EntityHudMode.LocalStatsBar;
        }

        /// <summary>
        /// Extras apply only to Enemy spawns at their own points while an endless cycle-plus run is
        /// active.
        /// </summary>
        private static bool ShouldSpawnNewEndlessExtraEnemy(EntityType type, Vector3? customPos)
        {
            return type == EntityType.Enemy
                   && customPos == null
                   && EndlessCycleTracker.IsEndlessCyclePlus;
        }

        /// <summary>
        /// The Component check with Unity's overloaded bool catches destroyed points, and
        /// SpawnTransform must still exist.
        /// </summary>
        private static bool IsValidSpawnPoint(IRoomSpawnPoint point)
        {
            return point is Component component
                   && component
                   && point.SpawnTransform;
        }

        /// <summary>
        /// Builds one multi-line warning with the spawn and active counts, then lists every active
        /// entity under its outer and inner keys.
        /// </summary>
        private void LogBattleDiagnostics(string phase)
        {
            var sb = new StringBuilder();
            sb.AppendLine("[BattleManager] 战斗未正常结束 (" + phase + ")，诊断信息：");
            sb.AppendLine($"  ToSpawnEntitiesCount: {ToSpawnEntitiesCount}");
            sb.AppendLine($"  Enemy Count: {CoreManager.CheckActiveEntities(EntityType.Enemy)}");
            sb.AppendLine($"  BossEnemy Count: {CoreManager.CheckActiveEntities(EntityType.BossEnemy)}");

            if (CoreManager.ActiveEntities.Count > 0)
            {
                sb.AppendLine("  ActiveEntities:");
                foreach (var outer in CoreManager.ActiveEntities)
                {
                    var area = outer.Key ? outer.Key.name : "(null)";
                    foreach (var inner in outer.Value)
                    {
                        foreach (var core in inner.Value)
                        {
                            var rootName = core && core.Root ? core.Root.name : "(null)";
                            var registered = core.RegisteredSpawnPoint ? core.RegisteredSpawnPoint.name : "(null)";
                            var current = core.SpawnPoint ? core.SpawnPoint.name : "(null)";
                            sb.AppendLine($"    [{inner.Key}] {rootName} | SpawnPoint={area}, Registered={registered}, Current={current}");
                        }
                    }
                }
            }

            Debug.LogWarning(sb.ToString());
        }

        private void Finish()
        {
            FinishCore(BattleFinishReason.NormalClear);
        }

        /// <summary>
        /// Runs its body once per room. When the battle is already finished, a count-time room
        /// without a valid LastResult still gets its snapshot. Order: flag, snapshot and effect,
        /// prune, detailed event, plain event, then loot.
        /// </summary>
        private void FinishCore(BattleFinishReason reason)
        {
            if (!currentBattleRoomContext.IsValid)
            {
                CaptureBattleRoomContext();
            }

            if (battleFinished)
            {
                if (currentBattleRoomContext.IsCountTimeRoom && !LastResult.IsValid)
                {
                    CaptureResultSnapshot();
                }
                return;
            }

            battleFinished = true;

            if (!currentBattleRoomContext.IsValid)
            {
                Debug.LogWarning("[BattleManager] Finish() 缺少 battle room 上下文，仅广播战斗结束");
            }

            if (currentBattleRoomContext.IsCountTimeRoom)
            {
                CaptureResultSnapshot();
                PersistentSingleton<EffectManager>.Instance.FinishEffect(config.FinishEffectDuration, 0.1f, "ClearRoom", 2);
            }
            else if (hasAutoFinishHostileEncounterInCurrentRoom)
            {
                Debug.LogWarning("[BattleManager] Finish() 非计时战斗遭遇完成，仅广播战斗结束，跳过结算与掉落");
            }
            CleanupTrackedBlockingBattleEntities();
            // Counts are read after pruning. After a forced end that cleared state, both are zero.
            OnBattleFinishDetailed?.Invoke(new BattleFinishSignal(
                reason,
                currentBattleRoomContext.IsValid ? currentBattleRoomContext.RoomName : POBSceneManager.CurrentRoomName,
                currentBattleRoomContext.IsValid ? currentBattleRoomContext.RoomInstanceId : (POBSceneManager.CurrentRoom ? POBSceneManager.CurrentRoom.GetInstanceID() : 0),
                currentBattleRoomContext.IsValid ? currentBattleRoomContext.RoomTransitionVersion : POBSceneManager.CurrentRoomTransitionVersion,
                ToSpawnEntitiesCount,
                blockingBattleEntities.Count));
            OnFinishBattle?.Invoke();

            if (currentBattleRoomContext.IsCountTimeRoom)
            {
                // Loot is handled only for count-time rooms, and only after both events have been
                // raised.
                RoomUtility.HandleLoot(currentBattleRoomContext);
            }
        }

        /// <summary>
        /// The exit version is bumped first so awaiting runs see the change. battleFinished is
        /// reset so the next room can finish.
        /// </summary>
        void HandleExitRoom()
        {
            roomExitVersion++;
            _battleCts?.Cancel();
            _battleCts?.Dispose();
            _battleCts = null;
            battleFinished = false;
            currentBattleRoomContext = default;
            Clear();
        }

        /// <summary>
        /// Bumping the generation makes in-flight runs stop at their next check and keeps them from
        /// decrementing the counter that was just reset to zero.
        /// </summary>
        void Clear()
        {
            entitiesToSpawn.Clear();
            managerSpawnedEntity.Clear();
            blockingBattleEntities.Clear();
            hasAutoFinishHostileEncounterInCurrentRoom = false;
            pendingBlockingSpawnBatches = 0;
            pendingBlockingSpawnGeneration++;
            _spawnCountDirty = true;
        }

        /// <summary>
        /// Does nothing when there is no room or config, so the previous context is kept. The step
        /// is null when the scene manager singleton is missing.
        /// </summary>
        private static void CaptureBattleRoomContext()
        {
            var room = POBSceneManager.CurrentRoom;
            if (!room || room.RoomConfig == null)
            {
                return;
            }

            var step = PersistentSingleton<POBSceneManager>.Instance
                ? PersistentSingleton<POBSceneManager>.Instance.GetCurrentStep()
                : null;

            currentBattleRoomContext = new BattleRoomContext(
                POBSceneManager.CurrentRoomName,
                room.RoomConfig.RoomType,
                room.RoomConfig.IsCountTimeRoom,
                room.Exit,
                step,
                room.GetInstanceID(),
                POBSceneManager.CurrentRoomTransitionVersion);
        }
    }
}
