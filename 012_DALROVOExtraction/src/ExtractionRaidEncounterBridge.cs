/*
 * Tracks hostile encounters spawned during an extraction raid, keyed by their Core, and reacts to
 * their deaths by recording per-point death flags on the raid and reporting boss defeats.
 * SpawnRaidEncountersAsync binds tracking to the active raid and room, then hands the spawn plan
 * to a demand spawn driver on the room root. Spawned actors are registered through
 * RegisterSpawnedEncounter, which also applies difficulty damage and raid rule stat modifiers. All
 * state is static and shared, and it is tied to one raid id and service pair; switching to a
 * different pair, or a raid ending while the service no longer reports the tracked raid, clears
 * encounters, modifiers and pending flags. Death flags that fail to persist are kept as pending so
 * they can be retried or merged into a profile's active raid.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Cysharp.Threading.Tasks;
using DALROVO.AssetsSystem;
using DALROVO.CoreSystem;
using DALROVO.FSMSystem;
using DALROVO.ModifierSystem;
using DALROVO.Utilities.Interfaces;
using UnityEngine;
using TelnoLio.UI;

namespace DALROVO.Extraction
{
    public static class ExtractionRaidEncounterBridge
    {
        /// <summary>
        /// Encounters registered and not yet seen dying; HandleAnyDeath moves an entry to
        /// deadEncounters, and RegisterSpawnedEncounter removes a re-registered Core from the dead
        /// set.
        /// </summary>
        private static readonly Dictionary<Core, TrackedEncounter> aliveEncounters = new Dictionary<Core, TrackedEncounter>();
        private static readonly Dictionary<Core, TrackedEncounter> deadEncounters = new Dictionary<Core, TrackedEncounter>();
        /// <summary>
        /// Per-core Disable handlers for the difficulty damage modifier, kept so each handler can
        /// be unsubscribed again by ClearDifficultyDamageModifier.
        /// </summary>
        private static readonly Dictionary<Core, Action> difficultyDamageCleanupHandlers = new Dictionary<Core, Action>();
        /// <summary>
        /// Raid rule multipliers keyed by effect id, so applying the same effect twice keeps one
        /// entry; each carries its own source object so it can be removed from Stats separately.
        /// </summary>
        private static readonly Dictionary<string, RaidStatModifier> activeRaidRuleModifiers = new Dictionary<string, RaidStatModifier>();
        private static readonly Dictionary<Core, Action> raidRuleCleanupHandlers = new Dictionary<Core, Action>();
        private readonly struct RaidStatModifier
        {
            /// <summary>
            /// Multiplier is a factor that is applied as a PercentMult of Multiplier - 1, so 1.25
            /// becomes +0.25 and 0.8 becomes -0.2.
            /// </summary>
            public readonly StatType StatType; public readonly float Multiplier; public readonly object Source;
            public RaidStatModifier(StatType statType, float multiplier, object source) { StatType = statType; Multiplier = multiplier; Source = source; }
        }
        /// <summary>
        /// Death flags that TryMarkRaidFlag failed to store, paired with their raid id;
        /// HasDeathFlag counts these as already set.
        /// </summary>
        private static readonly HashSet<(string RaidId, string Flag)> pendingDeathFlags = new HashSet<(string RaidId, string Flag)>();
        /// <summary>
        /// One shared source object for every difficulty damage modifier, so
        /// RemoveAllModifierFromSource strips only that modifier and leaves raid rule modifiers in
        /// place.
        /// </summary>
        private static readonly object DamageModifierSource = new object();
        /// <summary>
        /// What was spawned for a Core; a null DeathFlag means the death records nothing on the
        /// raid, and RaidId is matched against the active raid before any flag is written.
        /// </summary>
        internal readonly struct TrackedEncounter
        {
            public readonly ExtractionHostileExplorerDefinition Encounter;
            public readonly int Seed;
            public readonly string PointId;
            public readonly string RaidId;
            public readonly string DeathFlag;

            public TrackedEncounter(ExtractionHostileExplorerDefinition encounter, int seed, string pointId = null, string raidId = null, string deathFlag = null)
            {
                Encounter = encounter;
                Seed = seed;
                PointId = pointId;
                RaidId = raidId;
                DeathFlag = deathFlag;
            }
        }

        internal static IReadOnlyDictionary<Core, TrackedEncounter> AliveEncountersForTests => aliveEncounters;
        internal static IReadOnlyDictionary<Core, TrackedEncounter> DeadEncountersForTests => deadEncounters;

        /// <summary>
        /// Registers without point, raid id or death flag, so a death only moves the entry to the
        /// dead set and may report a boss.
        /// </summary>
        internal static void TrackEncounterForTests(Core core, ExtractionHostileExplorerDefinition encounter, int seed)
        {
            aliveEncounters[core] = new TrackedEncounter(encounter, seed);
            EnsureSubscribed();
        }

        /// <summary>
        /// Runs at Unity's SubsystemRegistration stage so static dictionaries and event
        /// subscriptions from an earlier play session do not carry over.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticState()
        {
            ClearForTests();
        }

        internal static void ClearForTests()
        {
            // The guard keeps unsubscription paired with EnsureSubscribed; the flag is reset
            // afterwards in either case.
            if (subscribed)
            {
                Death.OnDeath -= HandleAnyDeath;
                ExtractionEvents.OnRaidStarted -= HandleRaidStarted;
                ExtractionEvents.OnRaidEnded -= HandleRaidEnded;
            }
            subscribed = false;
            foreach (KeyValuePair<Core, Action> handler in difficultyDamageCleanupHandlers)
            {
                if (handler.Key != null) handler.Key.Disable -= handler.Value;
            }
            difficultyDamageCleanupHandlers.Clear();
            // Keys are copied because ClearRaidRuleModifiers removes entries from
            // raidRuleCleanupHandlers, and changing a dictionary while enumerating it throws.
            foreach (Core core in new List<Core>(raidRuleCleanupHandlers.Keys)) ClearRaidRuleModifiers(core);
            // activeRaidRuleModifiers is cleared only after the per-core loop, because removal
            // reads each rule's Source from it.
            raidRuleCleanupHandlers.Clear(); activeRaidRuleModifiers.Clear();
            activeRaidRoomRoot = null;
            trackedRaidId = null;
            trackedService = null;
            aliveEncounters.Clear();
            deadEncounters.Clear();
            pendingDeathFlags.Clear();
        }

        /// <summary>
        /// Returns without doing anything if the feature is off, an argument is null, the map has
        /// no spawn points, or any raid value cannot be read.
        /// </summary>
        public static async UniTask SpawnRaidEncountersAsync(
            ExtractionRuntimeService service,
            Transform roomRoot,
            System.Threading.CancellationToken cancellationToken = default)
        {
            if (!ExtractionFeatureSwitch.Enabled || service == null || roomRoot == null) return;
            if (!service.TryGetActiveRaidMap(out ExtractionMapDefinition map) || map == null) return;
            if (map.SpawnPointIds == null || map.SpawnPointIds.Count == 0) return;
            if (!service.TryGetActiveRaidSeed(out int raidSeed)) return;
            // The staleness check comes before any static state is touched, so a cancelled or
            // outdated request leaves tracking as it was.
            if (!IsSpawnRequestCurrent(service, roomRoot, raidSeed, cancellationToken)) return;
            if (!service.TryGetActiveRaidId(out string raidId)) return;

            // Binding the raid first clears any state left from a different raid before this room
            // is recorded.
            PrepareRaidTracking(service, raidId);
            activeRaidRoomRoot = roomRoot;
            EnsureSubscribed();

            // Passing false skips inactive spawn points.
            EnemySpawnPoint[] spawnPoints = roomRoot.GetComponentsInChildren<EnemySpawnPoint>(false);
            ExtractionDemandSpawnDriver driver = roomRoot.GetComponent<ExtractionDemandSpawnDriver>();
            // Reuses a driver already on the room root or adds one; an Initialize failure is only
            // logged.
            if (!driver) driver = roomRoot.gameObject.AddComponent<ExtractionDemandSpawnDriver>();
            if (!driver.Initialize(service, map, spawnPoints, cancellationToken))
                Debug.LogWarning("[Extraction] Raid encounter plan could not initialize.");
            // Nothing is awaited before this point, so the task completes once the driver has been
            // initialized.
            await UniTask.CompletedTask;
        }

        /// <summary>
        /// For a point id "A3" the flag is "encounter.point.dead/A3".
        /// </summary>
        internal static string DeadPointFlag(string pointId) => "encounter.point.dead/" + pointId;
        internal static bool IsPointDead(ExtractionRaidSession raid, string pointId) => raid != null && HasDeathFlag(raid, DeadPointFlag(pointId));
        /// <summary>
        /// Checks both the persisted raid flags and the pending set for this raid id, so a point
        /// still counts as dead while its save is outstanding.
        /// </summary>
        internal static bool HasDeathFlag(ExtractionRaidSession raid, string flag) => raid != null && (raid.HasRaidFlag(flag) || pendingDeathFlags.Contains((raid.RaidId, flag)));

        /// <summary>
        /// Acts only for the tracked service and raid; the set is copied because successful entries
        /// are removed while looping, and flags that still fail stay pending.
        /// </summary>
        internal static void RetryPendingDeathFlags(ExtractionRuntimeService service, string raidId)
        {
            if (service != trackedService || raidId != trackedRaidId || pendingDeathFlags.Count == 0) return;
            foreach ((string pendingRaidId, string flag) in new List<(string, string)>(pendingDeathFlags))
                if (pendingRaidId == raidId && service.TryMarkRaidFlag(flag)) pendingDeathFlags.Remove((pendingRaidId, flag));
        }

        /// <summary>
        /// Writes every pending flag that belongs to the profile's active raid into it, without
        /// removing anything from the pending set.
        /// </summary>
        internal static void MergePendingDeathFlags(ExtractionRuntimeService owner, ExtractionProfileSaveData profile)
        {
            if (owner != trackedService) return;
            ExtractionRaidSession raid = profile?.ActiveRaid;
            if (raid == null) return;
            foreach ((string pendingRaidId, string flag) in pendingDeathFlags)
                if (pendingRaidId == raid.RaidId) raid.MarkRaidFlag(flag);
        }

        /// <summary>
        /// If the raid id cannot be read, raidId is null, PrepareRaidTracking ignores it and the
        /// existing tracking stays in place.
        /// </summary>
        internal static void RegisterSpawnedEncounter(
            ExtractionRuntimeService service,
            Core core,
            ExtractionHostileExplorerDefinition encounter,
            int seed,
            string pointId,
            string deathFlag = null)
        {
            service.TryGetActiveRaidId(out string raidId);
            PrepareRaidTracking(service, raidId);
            EnsureSubscribed();
            ApplyDifficultyDamageModifier(service, core);
            ApplyActiveRaidRuleModifiers(core);
            // A Core that is registered again after dying is taken out of the dead set so it is
            // only tracked as alive.
            deadEncounters.Remove(core);
            // An explicit death flag wins, otherwise the point's dead flag is used, and with no
            // point id the encounter records no flag.
            aliveEncounters[core] = new TrackedEncounter(encounter, seed, pointId, raidId, deathFlag ?? (string.IsNullOrEmpty(pointId) ? null : DeadPointFlag(pointId)));
        }

        /// <summary>
        /// Makes a deterministic spawn roll from the raid seed, map id and point id, so the same
        /// raid gives the same result for a point every time.
        /// </summary>
        internal static bool ShouldSpawnPoint(int raidSeed, string pointId, float probability, string mapId = null)
        {
            if (string.IsNullOrEmpty(pointId))
            {
                return false;
            }

            // A non-finite probability is treated as a guaranteed spawn, while an empty point id
            // never spawns.
            if (float.IsNaN(probability) || float.IsInfinity(probability))
            {
                return true;
            }

            if (probability <= 0f)
            {
                return false;
            }

            if (probability >= 1f)
            {
                return true;
            }

            int hash = ExtractionStableHash.ComputeInt32(
                "encounter.spawn-probability.v1",
                raidSeed.ToString(CultureInfo.InvariantCulture),
                mapId,
                pointId);
            // The uint cast maps the hash onto 0..4294967295 and dividing by 2^32 gives a sample
            // in [0, 1); with probability 0.5, only hashes that are non-negative as int (uint
            // below 2147483648) spawn.
            double sample = (uint)hash / 4294967296d;
            return sample < probability;
        }

        internal static async UniTask SpawnRaidEffectEncounterAsync(ExtractionRuntimeService service, string encounterId)
        {
            if (service == null) return;
            // The committed runtime effects are read into a fresh dictionary, which the method
            // then scans.
            Dictionary<string, ExtractionRaidEffectDefinition> effects = new Dictionary<string, ExtractionRaidEffectDefinition>();
            service.GetCommittedRuntimeRaidEffects(effects);
            foreach (ExtractionRaidEffectDefinition effect in effects.Values)
            {
                // If a committed SpawnEncounter effect already targets this encounter, the room's
                // driver is resynchronized instead of spawning here.
                if (effect.EffectType == ExtractionRaidEffectType.SpawnEncounter && effect.TargetId == encounterId)
                {
                    ExtractionDemandSpawnDriver reloadDriver = activeRaidRoomRoot ? activeRaidRoomRoot.GetComponent<ExtractionDemandSpawnDriver>() : null;
                    if (reloadDriver) reloadDriver.SynchronizeCommittedEffects();
                    return;
                }
            }
            Transform roomRoot = activeRaidRoomRoot;
            // Bails out if there is no active room, no raid seed, no such encounter, or the
            // encounter names no spawn point.
            if (service == null || roomRoot == null || !service.TryGetActiveRaidSeed(out int raidSeed)
                || !service.TryGetActiveRaidHostileExplorer(encounterId, out ExtractionHostileExplorerDefinition encounter)
                || encounter == null || string.IsNullOrEmpty(encounter.SpawnPointId)) return;
            EnemySpawnPoint spawnPoint = null;
            // Takes the first active spawn point whose id matches; if none matches, nothing is
            // spawned.
            foreach (EnemySpawnPoint candidate in roomRoot.GetComponentsInChildren<EnemySpawnPoint>(false))
                if (candidate.SpawnPointId == encounter.SpawnPointId) { spawnPoint = candidate; break; }
            if (spawnPoint == null) return;
            // The seed depends only on the raid seed and encounter id, so the same encounter in
            // the same raid gets the same seed.
            int encounterSeed = ExtractionStableHash.ComputeInt32("encounter.raid-effect", raidSeed.ToString(CultureInfo.InvariantCulture), encounter.EncounterId);
            ExtractionDemandSpawnDriver driver = roomRoot.GetComponent<ExtractionDemandSpawnDriver>();
            // When the driver can queue, the spawn is handed to it and this method does not
            // register anything itself.
            if (driver && driver.CanQueue) { await driver.QueueGlobal(spawnPoint, encounter, encounterSeed); return; }
            EntityBase entity;
            try
            {
                entity = await ExtractionActorSpawnBridge.TrySpawnActorAsync(
                    encounter.ActorKey,
                    spawnPoint.SpawnTransform.position,
                    roomRoot,
                    EntityType.Enemy);
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
                return;
            }
            // The raid, room or service may have changed during the await; a spawned entity is
            // then returned to the pool instead of being registered.
            if (!IsSpawnRequestCurrent(service, roomRoot, raidSeed, default))
            {
                if (entity) AssetsManager.ReturnObjectToPool(entity.gameObject, true, false);
                return;
            }
            if (entity == null || !entity.Core) return;
            // No point id is passed, so this encounter's death writes no point flag.
            RegisterSpawnedEncounter(service, entity.Core, encounter, encounterSeed, null);
        }

        /// <summary>
        /// True only if the request is not cancelled, the room is still active in the hierarchy,
        /// the route is in a raid, the same service is active and its raid seed is unchanged.
        /// </summary>
        private static bool IsSpawnRequestCurrent(ExtractionRuntimeService service, Transform roomRoot,
            int raidSeed, System.Threading.CancellationToken cancellationToken)
            => !cancellationToken.IsCancellationRequested
                && roomRoot
                && roomRoot.gameObject.activeInHierarchy
                && ExtractionRouteRuntime.Current == ExtractionRouteState.ExtractionRaid
                && ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService active)
                && ReferenceEquals(active, service)
                && service.TryGetActiveRaidSeed(out int activeSeed)
                && activeSeed == raidSeed;

        /// <summary>
        /// Removes any earlier difficulty modifier first so reapplying never stacks; a multiplier
        /// of 1.5 becomes a PercentMult of 0.5 on AttackDamage.
        /// </summary>
        internal static void ApplyDifficultyDamageModifier(ExtractionRuntimeService service, Core core)
        {
            ClearDifficultyDamageModifier(core);
            if (!service.TryGetDifficultySettings(out ExtractionDifficultySettings settings)) return;
            if (!service.TryGetEnemyDamageMultiplier(settings.EnemyDamageTier, out float multiplier)) return;
            // A multiplier close to 1 returns after the clear, which leaves the core with no
            // difficulty modifier.
            if (Mathf.Approximately(multiplier, 1f)) return;
            if (!core.TryGetCoreComponent(out Stats stats)) return;

            Dictionary<StatType, List<StatModifier>> modifiers = new Dictionary<StatType, List<StatModifier>>
            {
                [StatType.AttackDamage] = new List<StatModifier>
                {
                    new StatModifier(multiplier - 1f, StatModType.PercentMult)
                }
            };
            stats.AddStatModifier(modifiers, DamageModifierSource);
            // Because the earlier handler was unsubscribed by the clear above, overwriting the map
            // entry here leaves one handler per core.
            RegisterDifficultyDamageCleanup(core);
        }

        /// <summary>
        /// Returns false for a different effect type, a non-positive amount or an unknown target,
        /// and true without reapplying if the effect id is already active.
        /// </summary>
        internal static bool ApplyRaidStatMultiplier(ExtractionRaidEffectDefinition effect)
        {
            if (effect == null || effect.EffectType != ExtractionRaidEffectType.StatMultiplier || effect.Amount <= 0f
                || !TryResolveRaidStatType(effect.TargetId, out StatType statType)) return false;
            if (activeRaidRuleModifiers.ContainsKey(effect.EffectId)) return true;
            // A new source object per effect lets each rule be removed independently.
            RaidStatModifier modifier = new RaidStatModifier(statType, effect.Amount, new object());
            activeRaidRuleModifiers.Add(effect.EffectId, modifier);
            // Applying only adds entries to raidRuleCleanupHandlers, so enumerating
            // aliveEncounters here is not disturbed; encounters registered later get the rule
            // through ApplyActiveRaidRuleModifiers.
            foreach (Core core in aliveEncounters.Keys) ApplyRaidRuleModifier(core, modifier);
            return true;
        }

        private static void ApplyActiveRaidRuleModifiers(Core core)
        {
            // Does nothing when no raid rules are active, so no Disable handler is attached in
            // that case.
            if (!core || activeRaidRuleModifiers.Count == 0) return;
            if (!core.TryGetCoreComponent(out Stats stats)) return;
            foreach (RaidStatModifier modifier in activeRaidRuleModifiers.Values) ApplyRaidRuleModifier(stats, modifier);
            // One cleanup handler per core, so a Disable clears the rules once however many rules
            // were applied.
            if (raidRuleCleanupHandlers.ContainsKey(core)) return;
            Action cleanup = () => ClearRaidRuleModifiers(core);
            raidRuleCleanupHandlers.Add(core, cleanup); core.Disable += cleanup;
        }

        private static void ApplyRaidRuleModifier(Core core, RaidStatModifier modifier)
        {
            if (!core || !core.TryGetCoreComponent(out Stats stats)) return;
            ApplyRaidRuleModifier(stats, modifier);
            // Same single-handler rule as ApplyActiveRaidRuleModifiers, so a core touched by
            // several rules keeps one subscription.
            if (raidRuleCleanupHandlers.ContainsKey(core)) return;
            Action cleanup = () => ClearRaidRuleModifiers(core);
            raidRuleCleanupHandlers.Add(core, cleanup);
            core.Disable += cleanup;
        }

        private static void ApplyRaidRuleModifier(Stats stats, RaidStatModifier modifier)
        {
            Dictionary<StatType, List<StatModifier>> modifiers = new Dictionary<StatType, List<StatModifier>>
            {
                [modifier.StatType] = new List<StatModifier> { new StatModifier(modifier.Multiplier - 1f, StatModType.PercentMult) }
            };
            stats.AddStatModifier(modifiers, modifier.Source);
        }

        /// <summary>
        /// Unsubscribes the core's handler and strips every active rule source from its Stats; the
        /// rules stay in activeRaidRuleModifiers for the other cores.
        /// </summary>
        private static void ClearRaidRuleModifiers(Core core)
        {
            if (!core) return;
            if (raidRuleCleanupHandlers.TryGetValue(core, out Action cleanup)) { raidRuleCleanupHandlers.Remove(core); core.Disable -= cleanup; }
            if (!core.TryGetCoreComponent(out Stats stats)) return;
            foreach (RaidStatModifier modifier in activeRaidRuleModifiers.Values) stats.RemoveAllModifierFromSource(modifier.Source);
        }

        /// <summary>
        /// Flat and percent health both map to Health and are applied the same way, as a
        /// multiplier; the Health value set by default comes with a false result.
        /// </summary>
        private static bool TryResolveRaidStatType(string targetId, out StatType statType)
        {
            switch (targetId)
            {
                case "attack-damage-percent": case "attack-damage": statType = StatType.AttackDamage; return true;
                case "movement-percent": statType = StatType.MovementVectorPercent; return true;
                case "health-flat": case "health-percent": statType = StatType.Health; return true;
                default: statType = StatType.Health; return false;
            }
        }

        /// <summary>
        /// Uses the indexer so that registering a core again replaces its map entry.
        /// </summary>
        private static void RegisterDifficultyDamageCleanup(Core core)
        {
            Action cleanup = () => ClearDifficultyDamageModifier(core);
            difficultyDamageCleanupHandlers[core] = cleanup;
            core.Disable += cleanup;
        }

        /// <summary>
        /// Runs before every apply, so it has to cope with a core that has no handler; it still
        /// removes the shared source from the core's Stats.
        /// </summary>
        private static void ClearDifficultyDamageModifier(Core core)
        {
            if (!core) return;
            if (difficultyDamageCleanupHandlers.TryGetValue(core, out Action cleanup))
            {
                difficultyDamageCleanupHandlers.Remove(core);
                core.Disable -= cleanup;
            }

            if (core.TryGetCoreComponent(out Stats stats))
                stats.RemoveAllModifierFromSource(DamageModifierSource);
        }

        /// <summary>
        /// The point seed comes only from the raid seed and point id, so a given point in a given
        /// raid always offers the same seed for selection; the seed is output even when selection
        /// fails.
        /// </summary>
        internal static bool TrySelectEncounterForSpawnPoint(
            List<ExtractionHostileExplorerDefinition> candidates,
            int raidSeed,
            string spawnPointId,
            out ExtractionHostileExplorerDefinition encounter,
            out int pointSeed)
        {
            pointSeed = ExtractionStableHash.ComputeInt32("encounter.spawn-point", raidSeed.ToString(CultureInfo.InvariantCulture), spawnPointId);
            return ExtractionHostileExplorerSelectionService.TrySelectCandidateBySeed(candidates, pointSeed, out encounter);
        }

        /// <summary>
        /// True while HandleAnyDeath and the raid start and end handlers are attached;
        /// ClearForTests reads it to detach them.
        /// </summary>
        private static bool subscribed;

        private static void EnsureSubscribed()
        {
            if (subscribed)
            {
                return;
            }

            Death.OnDeath += HandleAnyDeath;
            ExtractionEvents.OnRaidStarted += HandleRaidStarted;
            ExtractionEvents.OnRaidEnded += HandleRaidEnded;
            subscribed = true;
        }

        /// <summary>
        /// Set by SpawnRaidEncountersAsync and read by SpawnRaidEffectEncounterAsync;
        /// ClearRaidTracking resets it.
        /// </summary>
        private static Transform activeRaidRoomRoot;
        private static string trackedRaidId;
        private static ExtractionRuntimeService trackedService;

        private static void PrepareRaidTracking(ExtractionRuntimeService service, string raidId)
        {
            // Because && binds tighter than ||, this returns for an empty raid id or for the same
            // id with the same service; any other pair clears the old raid first.
            if (string.IsNullOrEmpty(raidId) || trackedRaidId == raidId && ReferenceEquals(trackedService, service))
                return;
            ClearRaidTracking();
            trackedRaidId = raidId;
            trackedService = service;
        }

        private static void HandleRaidStarted(string mapId, string raidId)
        {
            // Only a start event that matches the active service's current raid id rebinds
            // tracking.
            if (ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService service)
                && service.TryGetActiveRaidId(out string activeRaidId) && activeRaidId == raidId)
                PrepareRaidTracking(service, raidId);
        }

        private static void HandleRaidEnded(ExtractionRaidSettlementReport report)
        {
            // Tracking survives the end event only while the tracked service still reports the
            // tracked raid as active.
            if (trackedService == null || !trackedService.TryGetActiveRaidId(out string activeRaidId)
                || activeRaidId != trackedRaidId)
                ClearRaidTracking();
        }

        private static void ClearRaidTracking()
        {
            // Rule modifiers are removed per core before the rule map is cleared, because removal
            // reads each rule's source.
            foreach (Core core in new List<Core>(raidRuleCleanupHandlers.Keys)) ClearRaidRuleModifiers(core);
            raidRuleCleanupHandlers.Clear(); activeRaidRuleModifiers.Clear(); activeRaidRoomRoot = null;
            foreach (Core core in new List<Core>(difficultyDamageCleanupHandlers.Keys))
                ClearDifficultyDamageModifier(core);
            difficultyDamageCleanupHandlers.Clear();
            aliveEncounters.Clear();
            deadEncounters.Clear();
            pendingDeathFlags.Clear();
            trackedRaidId = null;
            trackedService = null;
        }

        private static void HandleAnyDeath(DamageData damageData)
        {
            try
            {
                Core targetCore = damageData.TargetCore;
                // ReferenceEquals bypasses Unity's overloaded null check, so a destroyed Core is
                // still looked up in the dictionary.
                if (ReferenceEquals(targetCore, null))
                {
                    return;
                }

                if (!aliveEncounters.TryGetValue(targetCore, out TrackedEncounter tracked))
                {
                    return;
                }

                aliveEncounters.Remove(targetCore);
                deadEncounters[targetCore] = tracked;

                // A flag is written only when the current service is the tracked one and its
                // active raid is the raid the encounter was spawned in.
                if (!string.IsNullOrEmpty(tracked.DeathFlag)
                    && ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService deadPointService)
                    && ReferenceEquals(deadPointService, trackedService)
                    && deadPointService.TryGetActiveRaidId(out string activeDeathRaidId)
                    && activeDeathRaidId == tracked.RaidId)
                {
                    string flag = tracked.DeathFlag;
                    // On a failed write the flag goes pending and a single alert with a fixed key
                    // is shown, only while the application is playing.
                    if (!deadPointService.TryMarkRaidFlag(flag))
                    {
                        pendingDeathFlags.Add((tracked.RaidId, flag));
                        if (Application.isPlaying)
                            POBAlert.ShowUnique(BasePanel.LocalizeUIContent("SaveOperationFailed"), "extraction-death-save-retry", 8f);
                    }
                }

                // The boss check runs whether or not a death flag was written, and reports the
                // defeat with the current raid time.
                if (tracked.Encounter?.IsBoss == true
                    && ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService service))
                {
                    service.TryHandleBossDefeated(service.CurrentRaidUnixSeconds);
                }
            }
            catch (Exception exception)
            {
                // Exceptions are logged here instead of escaping from inside the Death.OnDeath
                // event.
                Debug.LogException(exception);
            }
        }
    }
}
