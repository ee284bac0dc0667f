/*
 * Spawns summons for the ability's owner each time the effect runs, in one of two ways. In
 * one-shot mode it resolves a list of entity names and spawns each one: a random draw weighted by
 * the capacity each name has left, or one fixed name repeated. In maintain mode it tops the
 * owner's group up to a target count and then waits a respawn delay before the next pass. Max
 * counts come from an override, then a static per-entity cache filled from prefab summon settings,
 * then the settings override, then a default of 3, and are then adjusted by
 * SummonSettingsModifierManager. The execution token captured on entry is rechecked after awaited
 * lookups so that a superseded trigger stops early. OnAdd preloads entities and warms the cache,
 * and OnRemove clears maintained summons.
 */
using Cysharp.Threading.Tasks;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using DALROVO.FSMSystem;
using DALROVO.POBUtilities;
using System;
using System.Collections.Generic;
using DALROVO.Utilities;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.Summon
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    public class SpawnSummonAbility : EffectComponent<SpawnSummonAbilityData>, IQueuedAsyncDuplicateAbilityEffect
    {
        /// <summary>
        /// Returns false while data is null; otherwise duplicate queued triggers are allowed only
        /// when the spawn position does not come from the trigger source.
        /// </summary>
        public bool AllowsQueuedAsyncDuplicateTrigger => data != null && !data.UseSourcePosition;

        private const int MissingEntitySettingsMaxCount = 0;

        /// <summary>
        /// Holds the names this instance has already preloaded successfully, compared ordinally, so
        /// repeated executions skip them. It is cleared on add and on remove, so re-adding the
        /// effect preloads again.
        /// </summary>
        private readonly HashSet<string> preloadedEntityNames = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Static, so it is shared by every instance and keyed by entity name. It also stores 0
        /// when the prefab is missing or gives no count, which means the prefab is not loaded again
        /// and lookups fall through to the later sources.
        /// </summary>
        private static readonly Dictionary<string, int> baseMaxSummonCountCache = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Gameplay-clock time before which a new maintain pass will not start. It is set in the
        /// pass's finally block.
        /// </summary>
        private float nextMaintainSpawnTime;
        /// <summary>
        /// Set while a maintain pass is running across awaits, so a trigger that arrives in the
        /// middle of it returns instead of starting a second, overlapping pass.
        /// </summary>
        private bool isMaintaining;

        public override void OnAdd()
        {
            preloadedEntityNames.Clear();
            PreloadConfiguredSummonEntities();
            // Cache warming is fire-and-forget, so OnAdd returns before any prefab has loaded.
            WarmConfiguredSummonCapacityCache();
        }

        public override void OnRemove()
        {
            preloadedEntityNames.Clear();
            // Only maintain mode clears summons on removal, so one-shot summons outlive the
            // effect.
            if (!ShouldMaintain() || core == null || SummonManager.Instance == null)
            {
                return;
            }

            // The filter is null for random or group-total setups, which clears the whole group;
            // otherwise only the fixed entity name is cleared.
            SummonManager.Instance.ClearSummons(core, ResolveGroupKey(), ResolveEntityFilter());
        }

        public override async UniTask ExecuteEffectAsync(Core target)
        {
            // Both are read on entry, before any await, so the rest of the method uses this
            // trigger's context and token.
            AbilityTriggerContext triggerContext = AbilityHandler.CurrentContext;
            AbilityHandler.AbilityExecutionToken executionToken = AbilityHandler.CurrentExecutionToken;
            Core ownerCore = core;
            if (ownerCore == null || ownerCore.Root == null || !ownerCore.Root.activeInHierarchy ||
                SummonManager.Instance == null)
            {
                // An inactive or missing owner returns silently; only a missing SummonManager logs
                // a warning.
                if (ownerCore == null || ownerCore.Root == null || !ownerCore.Root.activeInHierarchy)
                {
                    return;
                }

                Debug.LogWarning("[SpawnSummonAbility] SummonManager is missing!");
                return;
            }

            // Resolved once and reused for every spawn in this execution.
            Vector3 basePos = triggerContext.GetPosition(ownerCore.DamagePosition, data.UseSourcePosition);

            List<string> entityNames;
            using (MeasureSummonRoute(
                       EndlessCardCountDiagnosticRoute.SpawnSummonResolve,
                       null))
            {
                // Maintain mode gets candidate names without a spawn count. One-shot mode gets the
                // final list to spawn, including repeats and capacity-weighted random picks.
                entityNames = ShouldMaintain()
                    ? ResolveEntityNames()
                    : await ResolveSingleSpawnEntityNames(ownerCore);
            }

            if (IsExecutionStale(executionToken))
            {
                return;
            }

            // In one-shot random mode this also fires when every configured name is full or
            // blocked, because the capacity pool is then empty.
            if (entityNames.Count == 0)
            {
                Debug.LogWarning("[SpawnSummonAbility] EntityName/EntityNames is empty!");
                return;
            }

            PreloadSummonEntities(entityNames);
            if (ShouldMaintain())
            {
                string groupKey = ResolveGroupKey();
                int currentCount =
                    SummonManager.Instance.GetSummonCount(ownerCore, groupKey, ResolveEntityFilter());
                // A TargetCount of 0 or less is treated as 1.
                int targetCount = Mathf.Max(1, data.TargetCount);
                IGameplayClock gameplayClock = GameplayClock.For(ownerCore);
                // The pass is skipped when the target is already met, the respawn delay has not
                // elapsed, or another pass is running.
                if (currentCount >= targetCount || gameplayClock.Now < nextMaintainSpawnTime || isMaintaining)
                {
                    return;
                }

                isMaintaining = true;
                bool maintainCommandAttempted = false;
                bool spawnedInMaintainPass = false;
                try
                {
                    // Counts attempts, not successes: blocked or failed spawns still advance the
                    // loop. For example, with 1 existing summon and a target of 3, the loop runs
                    // at most twice per pass.
                    int requestedCount = currentCount;
                    while (requestedCount < targetCount)
                    {
                        maintainCommandAttempted = true;
                        List<string> availableEntityNames;
                        using (MeasureSummonRoute(
                                   EndlessCardCountDiagnosticRoute.SpawnSummonSlot,
                                   null))
                        {
                            // Recomputed on every iteration because each spawn can fill an
                            // entity's capacity.
                            availableEntityNames =
                                await GetAvailableMaintainEntityNames(ownerCore, entityNames);
                        }

                        if (IsExecutionStale(executionToken))
                        {
                            break;
                        }

                        string entityName = SelectEntityNameForMaintain(availableEntityNames);
                        // Null when no candidate has capacity left, which ends the pass early.
                        if (string.IsNullOrEmpty(entityName))
                        {
                            break;
                        }

                        // A blocked name still uses up one request, so the loop keeps moving
                        // toward its end.
                        if (SummonSpawnBlockRegistry.IsBlocked(ownerCore, groupKey, entityName))
                        {
                            requestedCount++;
                            continue;
                        }

                        bool previousSpawned = spawnedInMaintainPass;
                        bool spawnSucceeded = await SpawnSingleSummonAsync(
                            ownerCore,
                            basePos,
                            entityName,
                            executionToken);
                        // Latches to true once any spawn in the pass succeeds.
                        spawnedInMaintainPass = previousSpawned || spawnSucceeded;
                        requestedCount++;
                    }
                }
                finally
                {
                    // The outer gate guarantees the loop body runs at least once, so the delay is
                    // applied after every pass, even one where every spawn failed. For example,
                    // Now 10 with RespawnDelay 2 gives 12; a negative delay is clamped to 0.
                    if (spawnedInMaintainPass || maintainCommandAttempted)
                    {
                        nextMaintainSpawnTime = gameplayClock.Now +
                                                Mathf.Max(0f, data.RespawnDelay);
                    }

                    // Reset in finally so an exception or a stale break cannot leave maintain mode
                    // locked.
                    isMaintaining = false;
                }

                return;
            }

            string fixedGroupKey = ResolveGroupKey();
            for (int i = 0; i < entityNames.Count; i++)
            {
                string entityName = entityNames[i];
                // In one-shot mode a blocked entry is skipped without being replaced, so fewer
                // summons than requested may appear.
                if (SummonSpawnBlockRegistry.IsBlocked(ownerCore, fixedGroupKey, entityName))
                {
                    continue;
                }

                int resolvedMaxCount;
                using (MeasureSummonRoute(
                           EndlessCardCountDiagnosticRoute.SpawnSummonSlot,
                           entityName))
                {
                    // Resolved here inside the slot measurement and passed on.
                    // ResolveMaxSummonCount always returns at least 1, so SpawnSingleSummonAsync
                    // uses this value and does not resolve it again.
                    resolvedMaxCount = await ResolveMaxSummonCount(entityName);
                    if (IsExecutionStale(executionToken))
                    {
                        return;
                    }
                }

                // The success result is ignored in one-shot mode.
                await SpawnSingleSummonAsync(
                    ownerCore,
                    basePos,
                    entityName,
                    executionToken,
                    resolvedMaxCount);
            }
        }

        /// <summary>
        /// A resolvedMaxCount of 0 or less means the max count is resolved inside this method,
        /// which is what the maintain path relies on.
        /// </summary>
        private async UniTask<bool> SpawnSingleSummonAsync(
            Core ownerCore,
            Vector3 basePos,
            string entityName,
            AbilityHandler.AbilityExecutionToken executionToken,
            int resolvedMaxCount = 0)
        {
            string groupKey = ResolveGroupKey();
            Movement ownerMovement = this.core.GetCoreComponent<Movement>();
            // Uses a facing of 1 when the owner has no Movement component.
            int facingDirection = ownerMovement != null ? ownerMovement.FacingDirection : 1;
            Vector3 desiredPosition = basePos.PosFromOffSet(data.SpawnOffset, facingDirection);
            int maxCount;
            if (resolvedMaxCount > 0)
            {
                maxCount = resolvedMaxCount;
            }
            else
            {
                // This awaits, so the token is checked again right after.
                maxCount = await ResolveMaxSummonCount(entityName);
            }

            if (IsExecutionStale(executionToken))
            {
                return false;
            }

            // The request carries lambdas rather than values so the service can recheck staleness
            // and open measurement scopes at its own stages.
            SummonSpawnResult result = await SummonSpawnService.SpawnAsync(new SummonSpawnRequest
            {
                Owner = ownerCore,
                EntityName = entityName,
                DesiredPosition = desiredPosition,
                GroupKey = groupKey,
                CapacityScope = data.CapacityScope,
                MaxCount = maxCount,
                ReplaceOldestWhenFull = data.ReplaceOldestWhenFull,
                SettingsOverride = data.SettingsOverride,
                IsExecutionValid = () => !IsExecutionStale(executionToken),
                BeginSpawnMeasurement = () => MeasureSummonRoute(
                    EndlessCardCountDiagnosticRoute.SpawnSummonSpawn,
                    entityName),
                BeginFinalizeMeasurement = () => MeasureSummonRoute(
                    EndlessCardCountDiagnosticRoute.SpawnSummonFinalize,
                    entityName),
                SpawnEffect = data.SpawnEffect,
                SpawnAudio = data.SpawnAudio,
                PlayFailureFeedback = data.PlayFailureFeedback,
                FailureEffect = data.FailureEffect,
                FailureAudio = data.FailureAudio
            });
            return result.Succeeded;
        }

        private static bool IsExecutionStale(AbilityHandler.AbilityExecutionToken executionToken)
        {
            // A null token is never stale, so effects run without a token are never cut short.
            return executionToken != null && !executionToken.IsCurrent;
        }

        private void PreloadConfiguredSummonEntities()
        {
            if (data == null)
            {
                return;
            }

            // Random mode preloads the EntityNames array; every other mode preloads only
            // EntityName.
            if (data.SpawnMode == SpawnSummonMode.Random)
            {
                PreloadSummonEntities(data.EntityNames);
                return;
            }

            TryPreloadSummonEntity(data.EntityName);
        }

        private void WarmConfiguredSummonCapacityCache()
        {
            if (data == null)
            {
                return;
            }

            if (data.SpawnMode == SpawnSummonMode.Random)
            {
                WarmSummonCapacityCache(data.EntityNames);
                return;
            }

            TryWarmSummonCapacityCache(data.EntityName);
        }

        private void PreloadSummonEntities(IReadOnlyList<string> entityNames)
        {
            if (entityNames == null)
            {
                return;
            }

            for (int i = 0; i < entityNames.Count; i++)
            {
                TryPreloadSummonEntity(entityNames[i]);
            }
        }

        private void TryPreloadSummonEntity(string entityName)
        {
            if (string.IsNullOrWhiteSpace(entityName))
            {
                return;
            }

            if (preloadedEntityNames.Contains(entityName))
            {
                return;
            }

            // A name is recorded only after a successful preload, so a failed preload is tried
            // again on the next call.
            if (!EntityUtility.TryPreloadEntityName(entityName))
            {
                return;
            }

            preloadedEntityNames.Add(entityName);
        }

        private void WarmSummonCapacityCache(IReadOnlyList<string> entityNames)
        {
            if (entityNames == null)
            {
                return;
            }

            for (int i = 0; i < entityNames.Count; i++)
            {
                TryWarmSummonCapacityCache(entityNames[i]);
            }
        }

        private void TryWarmSummonCapacityCache(string entityName)
        {
            if (string.IsNullOrWhiteSpace(entityName))
            {
                return;
            }

            // Not awaited; the static cache is filled when the prefab load finishes. When
            // MaxSummonCountOverride is positive nothing is cached.
            ResolveBaseMaxSummonCount(entityName).Forget();
        }

        private bool ShouldMaintain()
        {
            return data.MaintainMode == SpawnSummonMaintainMode.MaintainTargetCount;
        }

        /// <summary>
        /// Keeps the names that are not blocked and that SummonManager.CanSummon accepts under the
        /// configured capacity scope, in their original order.
        /// </summary>
        private async UniTask<List<string>> GetAvailableMaintainEntityNames(Core ownerCore, List<string> entityNames)
        {
            List<string> availableEntityNames = new List<string>();
            if (entityNames == null || entityNames.Count == 0)
            {
                return availableEntityNames;
            }

            string groupKey = ResolveGroupKey();

            for (int i = 0; i < entityNames.Count; i++)
            {
                string entityName = entityNames[i];
                if (SummonSpawnBlockRegistry.IsBlocked(ownerCore, groupKey, entityName))
                {
                    continue;
                }

                int maxCount = await ResolveMaxSummonCount(entityName);
                if (SummonManager.Instance.CanSummon(
                        ownerCore,
                        maxCount,
                        groupKey,
                        entityName,
                        data.CapacityScope))
                {
                    availableEntityNames.Add(entityName);
                }
            }

            return availableEntityNames;
        }

        private async UniTask<int> ResolveMaxSummonCount(string entityName)
        {
            int baseMaxCount = await ResolveBaseMaxSummonCount(entityName);
            return ResolveModifiedMaxSummonCount(entityName, baseMaxCount);
        }

        private async UniTask<int> ResolveBaseMaxSummonCount(string entityName)
        {
            // Sources are tried in order: the positive override, the cached or loaded prefab
            // count, the enabled settings override, then 3. A cached 0 falls through to the later
            // sources without loading the prefab again.
            if (data.MaxSummonCountOverride > 0)
            {
                return data.MaxSummonCountOverride;
            }

            if (!string.IsNullOrWhiteSpace(entityName))
            {
                if (baseMaxSummonCountCache.TryGetValue(entityName, out int cachedMaxCount))
                {
                    if (cachedMaxCount > 0)
                    {
                        return cachedMaxCount;
                    }
                }
                else
                {
                    // Until the first load for a name stores its result, other calls for the same
                    // name also reach this load.
                    int maxCount = await ResolveEntityBaseMaxSummonCount(entityName);
                    baseMaxSummonCountCache[entityName] = maxCount;
                    if (maxCount > 0)
                    {
                        return maxCount;
                    }
                }
            }

            if (data.SettingsOverride != null && data.SettingsOverride.EnableSummonBehavior &&
                data.SettingsOverride.MaxSummonCount > 0)
            {
                return data.SettingsOverride.MaxSummonCount;
            }

            return 3;
        }

        private async UniTask<int> ResolveEntityBaseMaxSummonCount(string entityName)
        {
            EntityBase prefab = await EntityUtility.LoadPrefabFromEntityNameAsync(entityName);
            if (prefab == null)
            {
                // 0 means the prefab supplies no count, and it is cached as such.
                return 0;
            }

            var runtimeData = prefab?.entityData;
            if (runtimeData != null && runtimeData.SummonSettings != null &&
                runtimeData.SummonSettings.EnableSummonBehavior &&
                runtimeData.SummonSettings.MaxSummonCount > 0)
            {
                return runtimeData.SummonSettings.MaxSummonCount;
            }

            return 0;
        }

        private int ResolveModifiedMaxSummonCount(string entityName, int baseMaxCount)
        {
            // The base is raised to at least 1 before the modifier is applied. The float result is
            // truncated, capped at int.MaxValue and raised to at least 1. For example, a base of 3
            // modified to 4.7 gives 4.
            float modifiedMaxCount = SummonSettingsModifierManager.GetModifiedValue(
                entityName,
                SummonSettingStatType.MaxSummonCount,
                Mathf.Max(1, baseMaxCount));
            return Mathf.Max(1, modifiedMaxCount > int.MaxValue ? int.MaxValue : (int)modifiedMaxCount);
        }

        private List<string> ResolveEntityNames()
        {
            if (data.SpawnMode == SpawnSummonMode.Random)
            {
                // Selects from every non-blank configured name with no count limit; maintain mode
                // then chooses among these per iteration.
                return AbilityRandomSelectionUtility.SelectRandom(
                    data.EntityNames,
                    int.MaxValue,
                    static entityName => !string.IsNullOrWhiteSpace(entityName));
            }

            return RepeatSpecificEntityName();
        }

        private async UniTask<List<string>> ResolveSingleSpawnEntityNames(Core ownerCore)
        {
            return data.SpawnMode == SpawnSummonMode.Random
                ? await ResolveRandomSingleSpawnEntityNames(ownerCore)
                : RepeatSpecificEntityName(ownerCore);
        }

        private async UniTask<List<string>> ResolveRandomSingleSpawnEntityNames(
            Core ownerCore)
        {
            List<string> capacityPool = new List<string>();
            // With a negative spawn-count modifier this can drop to 0 or below, in which case
            // nothing is spawned.
            int requestedSpawnCount = ResolveRequestedSpawnCount(ownerCore);
            if (data.EntityNames == null || requestedSpawnCount <= 0)
            {
                return capacityPool;
            }

            // Capacity is checked before drawing, so an already-spawned entity
            // type cannot consume one of the selections while it is full.
            HashSet<string> checkedEntityNames = new HashSet<string>();
            string groupKey = ResolveGroupKey();
            for (int i = 0; i < data.EntityNames.Length; i++)
            {
                string entityName = data.EntityNames[i];
                if (string.IsNullOrWhiteSpace(entityName) ||
                    !checkedEntityNames.Add(entityName) ||
                    SummonSpawnBlockRegistry.IsBlocked(ownerCore, groupKey, entityName))
                {
                    continue;
                }

                int maxCount = await ResolveMaxSummonCount(entityName);
                int availableCount = maxCount;
                // With ReplaceOldestWhenFull the full max count is offered, since spawning
                // replaces the oldest summon instead of failing.
                if (!data.ReplaceOldestWhenFull &&
                    SummonManager.Instance != null)
                {
                    availableCount -= SummonManager.Instance.GetSummonCount(
                        ownerCore,
                        groupKey,
                        entityName);
                }

                // Each free slot adds one copy. For example, name A with max 3 and 1 alive, plus
                // name B with max 2 and none alive, gives [A, A, B, B]. A negative remainder adds
                // nothing.
                for (int availableIndex = 0; availableIndex < availableCount; availableIndex++)
                {
                    capacityPool.Add(entityName);
                }
            }

            return SelectRandomFromCapacityPool(capacityPool, requestedSpawnCount);
        }

        private static List<string> SelectRandomFromCapacityPool(List<string> capacityPool, int count)
        {
            List<string> selected = new List<string>();
            if (capacityPool == null || count <= 0)
            {
                return selected;
            }

            // Draws without replacement, so no name is chosen more times than it has free slots.
            // The passed list is emptied as picks are removed.
            int selectCount = Mathf.Min(count, capacityPool.Count);
            for (int selection = 0; selection < selectCount; selection++)
            {
                int randomIndex = UnityEngine.Random.Range(0, capacityPool.Count);
                selected.Add(capacityPool[randomIndex]);
                capacityPool.RemoveAt(randomIndex);
            }

            return selected;
        }

        private List<string> RepeatSpecificEntityName(Core ownerCore = null)
        {
            List<string> entityNames = new List<string>();
            if (string.IsNullOrWhiteSpace(data.EntityName))
            {
                return entityNames;
            }

            // Maintain mode needs only one candidate; one-shot mode repeats the fixed name once
            // per requested spawn.
            int count = ShouldMaintain() ? 1 : ResolveRequestedSpawnCount(ownerCore);
            for (int i = 0; i < count; i++)
            {
                entityNames.Add(data.EntityName);
            }

            return entityNames;
        }

        private int ResolveRequestedSpawnCount(Core ownerCore)
        {
            int modifier = SummonSpawnCountModifierManager.GetAdditionalCount(
                ownerCore,
                ResolveGroupKey());
            // Computed as a long so a large modifier cannot overflow. For example, Count 0 becomes
            // 1, and a modifier of +2 makes 3.
            long requested = (long)Mathf.Max(1, data.Count) + modifier;
            return requested > int.MaxValue ? int.MaxValue : (int)requested;
        }

        private string SelectEntityNameForMaintain(List<string> entityNames)
        {
            if (entityNames == null || entityNames.Count == 0)
            {
                return null;
            }

            if (data.SpawnMode != SpawnSummonMode.Random)
            {
                // In fixed mode every candidate is the same name, so the first is enough.
                return entityNames[0];
            }

            int randomIndex = UnityEngine.Random.Range(0, entityNames.Count);
            return entityNames[randomIndex];
        }

        private string ResolveEntityFilter()
        {
            // Group-total capacity counts the whole group. Random mode is also unfiltered; only a
            // fixed name under another scope filters by EntityName.
            if (data.CapacityScope == SummonCapacityScope.GroupTotal)
            {
                return null;
            }

            return data.SpawnMode == SpawnSummonMode.Random ? null : data.EntityName;
        }

        private string ResolveGroupKey()
        {
            // The key is the explicit SummonGroupKey, then the ability asset's name, then a
            // constant for random mode or the fixed entity name.
            if (!string.IsNullOrWhiteSpace(data.SummonGroupKey))
            {
                return data.SummonGroupKey;
            }

            if (abilityDataSo != null)
            {
                return abilityDataSo.name;
            }

            return data.SpawnMode == SpawnSummonMode.Random
                ? "SpawnSummonAbilityData"
                : data.EntityName;
        }

        private EndlessCardCountDiagnostics.DiagnosticScope MeasureSummonRoute(
            EndlessCardCountDiagnosticRoute route,
            string entityName)
        {
            if (!EndlessCardCountDiagnostics.Enabled)
            {
                // Returns the default scope without building a detail string while diagnostics are
                // off.
                return default;
            }

            return EndlessCardCountDiagnostics.MeasureScope(
                route,
                BuildSummonDiagnosticDetail(entityName),
                EndlessCardCountDiagnostics.CaptureRuntimeContext());
        }

        private string BuildSummonDiagnosticDetail(string entityName)
        {
            // Unity's object truth test also treats a destroyed ability asset as missing.
            string abilityName = abilityDataSo ? abilityDataSo.name : "<null ability>";
            return string.IsNullOrWhiteSpace(entityName)
                ? abilityName
                : abilityName + "|" + entityName;
        }

        /// <summary>
        /// Intentionally empty: this effect draws no gizmos.
        /// </summary>
        public override void DrawEffectGizmos(Core target)
        {
        }
    }
}
