/*
 * Turns a raid's spawn points and committed raid effects into a list of planned hostile actors,
 * then loads their prefabs and creates them over many frames. Initialize builds the plan,
 * SynchronizeCommittedEffects adds actors driven by effects, and QueueGlobal adds one-off actors
 * whose task finishes when the actor is created. Each Update collects finished prefab loads, hands
 * loaded plans to the activity world's work queue, and starts new loads nearest the player first,
 * with at most two in flight. A generation counter, bumped by StopPlan, is stamped into plan keys
 * and creation closures so that work from an earlier installation is cancelled or ignored.
 * PrepareEntryAsync widens the wanted area around an entry point for a while and waits until
 * nearby actors exist.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Cysharp.Threading.Tasks;
using DALROVO.Activity;
using DALROVO.CoreSystem;
using DALROVO.FSMSystem;
using UnityEngine;
using DALROVO.AssetsSystem;

namespace DALROVO.Extraction
{
    /// <summary>
    ///     Plans all raid actors on the room's 2D plane and materializes them under DALROVO's
    ///     activity-region and nearest-player pacing.
    /// </summary>
    public sealed class ExtractionDemandSpawnDriver : MonoBehaviour
    {
        /// <summary>
        /// State of one planned actor: it moves from needing a prefab, to Loading, to holding
        /// Prefab, to Queued, to Materialized, and on any failure it waits a one-second RetryAfter.
        /// </summary>
        private sealed class PlannedEncounter
        {
            public EnemySpawnPoint Point;
            public ExtractionHostileExplorerDefinition Encounter;
            public int Seed;
            /// <summary>
            /// Key for the work queue; it embeds the raid, this component's instance id and the
            /// generation, so keys from an earlier installation differ from current ones, and
            /// StopPlan cancels work by this key.
            /// </summary>
            public string Key;
            /// <summary>
            /// Global plans skip every distance test in IsWanted and PrepareEntryAsync and are
            /// enqueued with urgent priority.
            /// </summary>
            public bool Global;
            public bool Materialized;
            public bool Queued;
            public bool ReportedFailure;
            public double RetryAfter;
            public Task<EntityBase> Loading;
            public EntityBase Prefab;
            /// <summary>
            /// Set only by QueueGlobal; it is given a result when the actor is created and
            /// cancelled by StopPlan.
            /// </summary>
            public TaskCompletionSource<bool> Completion;
            /// <summary>
            /// Set only for committed MaterializeHostile effects and passed on when the spawned
            /// encounter is registered.
            /// </summary>
            public string DeathFlag;
        }

        private readonly List<PlannedEncounter> plans = new List<PlannedEncounter>();
        /// <summary>
        /// Holds every supplied point with a non-empty id, including points outside the map's
        /// allowed list; on a duplicate id the first point wins. Committed effects look up their
        /// point here.
        /// </summary>
        private readonly Dictionary<string, EnemySpawnPoint> pointsById =
            new Dictionary<string, EnemySpawnPoint>(StringComparer.Ordinal);
        private readonly Dictionary<string, ExtractionRaidEffectDefinition> committedEffects =
            new Dictionary<string, ExtractionRaidEffectDefinition>(StringComparer.Ordinal);
        /// <summary>
        /// Keys of effects already handled; a key missing from this set is tried again on each
        /// synchronization.
        /// </summary>
        private readonly HashSet<string> reconciledEffects = new HashSet<string>(StringComparer.Ordinal);
        private POBActivityWorld world;
        private ExtractionRuntimeService service;
        private ExtractionRoomLifetime roomLifetime;
        private System.Threading.CancellationToken cancellation;
        private string raidId;
        /// <summary>
        /// Room lifetime generation captured at install; if that generation later changes,
        /// IsCurrent turns false.
        /// </summary>
        private int lifetimeTicket;
        /// <summary>
        /// Bumped by StopPlan; creation closures capture it and do nothing once it has moved on.
        /// </summary>
        private int generation;
        private bool initialized;
        /// <summary>
        /// Records whether a room lifetime existed at install, so its later destruction can be told
        /// apart from never having had one.
        /// </summary>
        private bool hadLifetime;
        private double nextDeathRetry;
        private bool preparingEntry;
        /// <summary>
        /// Bumped by each PrepareEntryAsync call and by StopPlan, so only the newest preparation
        /// clears preparingEntry.
        /// </summary>
        private int preparationGeneration;
        private Vector3 entryPosition;
        private float entryRadius;

        /// <summary>Whether this exact installation is still valid for an authoritative submission.</summary>
        internal bool CanQueue => IsCurrent();
        public int PlannedCount => plans.Count;
        public int MaterializedCount { get; private set; }

        /// <summary>
        /// Counts unmaterialized plans with a live point that IsWanted accepts right now; it is
        /// zero while the installation is stale.
        /// </summary>
        public int PendingNearbyCount
        {
            get
            {
                int count = 0;
                if (!IsCurrent())
                    return 0;
                foreach (PlannedEncounter plan in plans)
                    if (!plan.Materialized && plan.Point && IsWanted(plan))
                        count++;
                return count;
            }
        }

        /// <summary>
        /// Installs the driver for the owner's active raid and returns false if there is no raid,
        /// map, points or activity world. A repeat call with the same service, raid, room lifetime
        /// and lifetime generation keeps the existing plan and only replaces the token.
        /// </summary>
        public bool Initialize(
            ExtractionRuntimeService owner,
            ExtractionMapDefinition map,
            EnemySpawnPoint[] points,
            System.Threading.CancellationToken token)
        {
            ExtractionRaidSession session = owner?.Profile?.ActiveRaid;
            if (session == null || map == null || points == null ||
                !POBActivityWorld.TryGet(out POBActivityWorld activityWorld))
                return false;
            ExtractionRoomLifetime lifetime = ExtractionRoomLifetime.Find(transform);
            if (initialized && ReferenceEquals(service, owner) && raidId == session.RaidId &&
                roomLifetime == lifetime &&
                (!lifetime || lifetimeTicket == lifetime.Generation))
            {
                cancellation = token;
                return true;
            }
            // In every other case the old plan is discarded first; StopPlan also bumps generation,
            // so the keys built below carry the new value.
            StopPlan();

            world = activityWorld;
            service = owner;
            raidId = session.RaidId;
            roomLifetime = lifetime;
            hadLifetime = lifetime;
            lifetimeTicket = lifetime ? lifetime.Generation : 0;
            cancellation = token;
            initialized = true;
            var allowed = new HashSet<string>(map.SpawnPointIds, StringComparer.Ordinal);
            var deployed = new HashSet<string>(StringComparer.Ordinal);
            foreach (EnemySpawnPoint point in points)
            {
                if (point && !string.IsNullOrEmpty(point.SpawnPointId) &&
                    !pointsById.ContainsKey(point.SpawnPointId))
                    pointsById.Add(point.SpawnPointId, point);
                // A point gets a plan only if it is live, listed by the map, not seen before, not
                // dead in the session, has an encounter chosen by the service, and passes the
                // seeded spawn-probability roll. A point that fails any check is skipped without
                // notice.
                if (!point || !allowed.Contains(point.SpawnPointId) ||
                    !deployed.Add(point.SpawnPointId) ||
                    ExtractionRaidEncounterBridge.IsPointDead(session, point.SpawnPointId) ||
                    !service.TrySelectActiveRaidHostileExplorerForPoint(
                        point.SpawnPointId,
                        out ExtractionHostileExplorerDefinition encounter,
                        out int seed) ||
                    !ExtractionRaidEncounterBridge.ShouldSpawnPoint(session.Seed, point.SpawnPointId,
                        encounter.SpawnProbability, session.MapId))
                    continue;
                plans.Add(new PlannedEncounter
                {
                    Point = point,
                    Encounter = encounter,
                    Seed = seed,
                    Key = $"raid/{raidId}/{GetInstanceID()}/{generation}/point/{point.SpawnPointId}"
                });
            }
            // Committed effects are merged in at once, so actors driven by effects join the plan
            // at install.
            SynchronizeCommittedEffects();
            return true;
        }

        /// <summary>
        /// Reads the service's committed raid effects and handles each one not yet reconciled.
        /// MaterializeHostile adds a global plan tagged with a death flag for that effect,
        /// StatMultiplier and SpawnContainer are applied through their bridges, and any other type
        /// is simply marked done. Update calls this once a second, so an effect whose lookup or
        /// apply fails is tried again then.
        /// </summary>
        internal void SynchronizeCommittedEffects()
        {
            if (!IsCurrent()) return;
            service.GetCommittedRuntimeRaidEffects(committedEffects);
            ExtractionRaidSession session = service.Profile?.ActiveRaid;
            if (session == null || session.RaidId != raidId)
                return;
            foreach (KeyValuePair<string, ExtractionRaidEffectDefinition> pair in committedEffects)
            {
                if (reconciledEffects.Contains(pair.Key)) continue;
                ExtractionRaidEffectDefinition effect = pair.Value;
                if (effect.EffectType == ExtractionRaidEffectType.MaterializeHostile)
                {
                    // An actor whose death flag is already set in the session is not spawned
                    // again, for example when the driver is reinstalled during a raid.
                    string flag = $"encounter.event.dead/{pair.Key}";
                    if (ExtractionRaidEncounterBridge.HasDeathFlag(session, flag))
                    {
                        reconciledEffects.Add(pair.Key);
                        continue;
                    }
                    // If the encounter or its point can't be resolved, the effect stays
                    // unreconciled and is retried on a later pass.
                    if (!service.TryGetActiveRaidHostileExplorer(
                            effect.TargetId, out ExtractionHostileExplorerDefinition encounter) ||
                        encounter == null ||
                        string.IsNullOrEmpty(encounter.SpawnPointId) ||
                        !pointsById.TryGetValue(encounter.SpawnPointId, out EnemySpawnPoint point) ||
                        !point)
                        continue;
                    // The seed is a stable hash of the session seed, written as invariant-culture
                    // text, and the encounter id, so it stays the same for a given raid and
                    // encounter.
                    int seed = ExtractionStableHash.ComputeInt32("encounter.raid-effect",
                        session.Seed.ToString(
                            System.Globalization.CultureInfo.InvariantCulture), encounter.EncounterId);
                    plans.Add(new PlannedEncounter
                    {
                        Point = point,
                        Encounter = encounter,
                        Seed = seed,
                        Global = true,
                        DeathFlag = flag,
                        Key = $"raid/{raidId}/{GetInstanceID()}/{generation}/committed/{pair.Key}"
                    });
                    reconciledEffects.Add(pair.Key);
                    continue;
                }
                if (effect.EffectType == ExtractionRaidEffectType.StatMultiplier)
                {
                    // Only a successful apply marks the effect done; a false result leaves it for
                    // the next pass.
                    if (ExtractionRaidEncounterBridge.ApplyRaidStatMultiplier(effect))
                        reconciledEffects.Add(pair.Key);
                    continue;
                }
                if (effect.EffectType == ExtractionRaidEffectType.SpawnContainer)
                {
                    if (service.TryActivateRaidContainerSpawn(effect.TargetId))
                        reconciledEffects.Add(pair.Key);
                    continue;
                }
                // Effect types with no handling here are marked done so they are not examined
                // again.
                reconciledEffects.Add(pair.Key);
            }
        }

        /// <summary>
        ///     Queues a global actor that materializes regardless of distance; the task completes once it is created.
        /// </summary>
        internal Task QueueGlobal(
            EnemySpawnPoint point,
            ExtractionHostileExplorerDefinition encounter,
            int seed)
        {
            // A stale driver, missing point or null encounter gets an already completed task, so
            // callers do not wait even though no actor is made.
            if (!IsCurrent() || !point || encounter == null)
                return Task.CompletedTask;
            var completion = new TaskCompletionSource<bool>();
            plans.Add(new PlannedEncounter
            {
                Point = point,
                Encounter = encounter,
                Seed = seed,
                Global = true,
                Completion = completion,
                // One command is one actor. Repeat commands remain independent.
                Key = $"raid/{raidId}/{GetInstanceID()}/{generation}/event/{Guid.NewGuid():N}"
            });
            // The task stays pending until Create succeeds; StopPlan cancels it, so awaiting
            // callers see cancellation when the raid or room changes.
            return completion.Task;
        }

        private void OnEnable()
        {
            ExtractionEvents.OnRaidStarted += HandleRaidStarted;
            ExtractionEvents.OnRaidEnded += HandleRaidEnded;
        }

        private void OnDisable()
        {
            ExtractionEvents.OnRaidStarted -= HandleRaidStarted;
            ExtractionEvents.OnRaidEnded -= HandleRaidEnded;
            // Disabling drops the whole plan, so a new Initialize call is needed after
            // re-enabling.
            StopPlan();
        }

        private void HandleRaidStarted(string mapId, string newRaidId)
        {
            // The plan is dropped only when a different raid has become the service's active raid.
            if (initialized && raidId != newRaidId &&
                service.TryGetActiveRaidId(out string active) && active == newRaidId)
                StopPlan();
        }

        private void HandleRaidEnded(ExtractionRaidSettlementReport report)
        {
            // The plan is dropped unless the service still reports this driver's raid as active;
            // once StopPlan has nulled service, this simply stops again.
            if (service == null || !service.TryGetActiveRaidId(out string active) || active != raidId)
                StopPlan();
        }

        private bool IsCurrent()
        {
            // The installation counts as current only while this component, the activity world,
            // the feature switch and the raid route are all active, this object lies under the
            // current room, and the token is not cancelled. The room lifetime must also be
            // unchanged, and the context must still return the same service.
            if (!initialized || !isActiveAndEnabled || cancellation.IsCancellationRequested ||
                !world || !world.isActiveAndEnabled || !ExtractionFeatureSwitch.Enabled ||
                ExtractionRouteRuntime.Current != ExtractionRouteState.ExtractionRaid ||
                !POBSceneManager.CurrentRoom ||
                !BelongsToRoom(POBSceneManager.CurrentRoom.transform, transform))
                return false;
            if (hadLifetime && (!roomLifetime || roomLifetime.Generation != lifetimeTicket))
                return false;
            return ExtractionRuntimeContext.TryGetService(out ExtractionRuntimeService current) &&
                   ReferenceEquals(service, current);
        }

        /// <summary>
        /// True when candidate is the room root itself or any descendant of it; a missing transform
        /// on either side gives false.
        /// </summary>
        internal static bool BelongsToRoom(Transform roomRoot, Transform candidate) =>
            roomRoot && candidate && (candidate == roomRoot || candidate.IsChildOf(roomRoot));

        private bool IsWanted(PlannedEncounter plan)
        {
            // Distances are measured on the XY plane. While an entry is being prepared, non-global
            // plans are wanted within entryRadius plus SpawnAheadDistance of the entry point, in
            // place of the world's normal spawn range.
            return plan.Global || (preparingEntry
                ? Vector2.Distance(plan.Point.SpawnTransform.position, entryPosition) <=
                  entryRadius + world.Profile.SpawnAheadDistance
                : world.IsWithinSpawnRange(plan.Point.SpawnTransform.position));
        }

        /// <summary>
        ///     Waits at the exact transfer point until the DALROVO planner has produced the guaranteed
        ///     exploration spawns.
        /// </summary>
        public async Task<bool> PrepareEntryAsync(
            Vector3 position,
            System.Threading.CancellationToken token = default)
        {
            // Returns false if the driver is stale, and true at once if the activity world is not
            // optimizing.
            if (!IsCurrent()) return false;
            if (!world.IsOptimizationActive) return true;
            int ticket = generation;
            // A newer call replaces this one, because the loop below exits once
            // preparationGeneration moves on.
            int preparationTicket = ++preparationGeneration;
            preparingEntry = true;
            entryPosition = position;
            Camera activeCamera = PersistentSingleton<CameraManager>.Instance
                ? PersistentSingleton<CameraManager>.Instance.MainCamera : null;
            // Half the diagonal of an orthographic view: orthographicSize is half the height and
            // size times aspect is half the width. For example, size 5 at aspect 16/9 gives 5 ×
            // 2.04 ≈ 10.2. A missing or perspective camera falls back to 20.
            float visibleHalfDiagonal = activeCamera && activeCamera.orthographic
                ? activeCamera.orthographicSize * Mathf.Sqrt(1f + activeCamera.aspect * activeCamera.aspect)
                : 20f;
            entryRadius = world.Profile.FullDistance + visibleHalfDiagonal;
            // After sixty seconds of realtime the wait gives up and returns false.
            double deadline = GameplayClock.Realtime.Now + 60f;
            try
            {
                while (IsCurrent() && ticket == generation && preparationTicket == preparationGeneration &&
                       GameplayClock.Realtime.Now < deadline)
                {
                    bool ready = true;
                    foreach (PlannedEncounter plan in plans)
                    {
                        // Ready once no non-global, unmaterialized plan with a live point lies
                        // within entryRadius of the entry. This wait radius is smaller than the
                        // wanted radius in IsWanted, which also adds SpawnAheadDistance.
                        if (plan.Global || plan.Materialized || !plan.Point ||
                            Vector2.Distance(plan.Point.transform.position, position) > entryRadius)
                            continue;
                        ready = false;
                        break;
                    }
                    if (ready) return true;
                    // Waits one frame; a cancelled token throws, and the catch below turns that
                    // into false.
                    await UniTask.NextFrame(token, false);
                }
                return false;
            }
            catch (OperationCanceledException)
            {
                return false;
            }
            finally
            {
                // Only the newest preparation of the same generation clears the flag, so a
                // replaced call can't switch off the widened area of a newer one.
                if (ticket == generation && preparationTicket == preparationGeneration)
                    preparingEntry = false;
            }
        }

        private void Update()
        {
            if (!initialized) return;
            // A stale installation is torn down here, so the plan does not outlive its room, raid
            // or service.
            if (!IsCurrent()) { StopPlan(); return; }
            double now = GameplayClock.Realtime.Now;
            // Once per second of realtime, pending death flags are retried and committed effects
            // are synchronized again.
            if (now >= nextDeathRetry)
            {
                nextDeathRetry = now + 1d;
                ExtractionRaidEncounterBridge.RetryPendingDeathFlags(service, raidId);
                SynchronizeCommittedEffects();
            }
            // Counts prefab loads still in flight, so that no more than two run at once.
            int activeLoads = 0;
            foreach (PlannedEncounter plan in plans)
            {
                if (plan.Loading == null) continue;
                if (!plan.Loading.IsCompleted)
                {
                    activeLoads++;
                    continue;
                }
                // A faulted load is logged once and retried after a second, the same as a load
                // that returned no prefab.
                try { plan.Prefab = plan.Loading.GetAwaiter().GetResult(); }
                catch (Exception exception) { ReportFailure(plan, exception); }
                plan.Loading = null;
                if (!plan.Prefab) plan.RetryAfter = now + 1d;
            }
            // Plans that hold a loaded prefab and are wanted go to the work queue. The queue
            // checks currency, the point and IsWanted again before it runs Create; global plans
            // are urgent and the rest paced. The failure callback clears Queued and schedules a
            // retry.
            foreach (PlannedEncounter plan in plans)
            {
                if (plan.Materialized || !plan.Point || plan.Queued || plan.Loading != null ||
                    plan.RetryAfter > now || !IsWanted(plan) || !plan.Prefab) continue;
                // Captured so that Create ignores a run starting after StopPlan.
                int ticket = generation;
                plan.Queued = world.Driver.Work.Enqueue(plan.Key, () => Create(plan, ticket),
                    () => IsCurrent() && plan.Point && IsWanted(plan),
                    plan.Global ? DALROVOPostUpdatePriority.Urgent : DALROVOPostUpdatePriority.Paced,
                    exception => { plan.Queued = false; ReportFailure(plan, exception); });
            }

            // Starts up to max(1, MaxCreationsPerFrame) new loads this frame and stops early once
            // two loads are in flight.
            for (int i = 0; i < Mathf.Max(1, world.Driver.MaxCreationsPerFrame) && activeLoads < 2; i++)
            {
                PlannedEncounter next = null;
                float nextDistance = float.PositiveInfinity;
                foreach (PlannedEncounter plan in plans)
                {
                    if (plan.Materialized || !plan.Point || plan.Queued || plan.Prefab ||
                        plan.Loading != null || plan.RetryAfter > now || !IsWanted(plan)) continue;
                    // Candidates are ranked by squared XY distance to the player. Global plans, a
                    // world that is not optimizing, or a missing player rank as zero, and ties
                    // keep the earlier plan. For example, points 3 and 4 units away score 9 and
                    // 16, so the nearer one loads first.
                    float distance = plan.Global || !world.IsOptimizationActive ||
                                     !PersistentSingleton<Player>.Instance
                        ? 0f
                        : ((Vector2)(plan.Point.transform.position -
                                     PersistentSingleton<Player>.Instance.transform.position)).sqrMagnitude;
                    if (next == null || distance < nextDistance)
                    {
                        next = plan;
                        nextDistance = distance;
                    }
                }
                if (next == null) break;
                next.Loading = EntityUtility.LoadPrefabFromEntityNameAsync(next.Encounter.ActorKey);
                // A load that finishes at once is not counted; Loading is still set, and the next
                // frame collects it.
                if (!next.Loading.IsCompleted) activeLoads++;
            }
        }

        private void Create(PlannedEncounter plan, int ticket)
        {
            // Clearing Queued first lets Update enqueue the plan again after any early return
            // below.
            plan.Queued = false;
            if (ticket != generation || !IsCurrent() || !plan.Point || plan.Materialized) return;
            // Without a prefab the plan goes back to the loading stage in Update.
            if (!plan.Prefab)
            {
                return;
            }
            EntityBase entity = null;
            try
            {
                // The actor is spawned at the point's spawn transform and parented under this
                // driver's transform.
                entity = ExtractionActorSpawnBridge.TrySpawnLoadedActor(
                    plan.Prefab,
                    plan.Point.SpawnTransform.position,
                    transform,
                    EntityType.Enemy);
                if (!entity || !entity.Core)
                    throw new InvalidOperationException("Raid actor creation returned an incomplete entity.");
                // Checked again after spawning: if the driver is stale, or the room lifetime
                // refuses to own the object, the entity goes back to the pool unregistered.
                if (ticket != generation || !IsCurrent() ||
                    (roomLifetime && !roomLifetime.TryOwnPooled(entity.gameObject, lifetimeTicket)))
                {
                    AssetsManager.ReturnObjectToPool(entity.gameObject, true, true);
                    return;
                }
                // Global plans register with no spawn point id.
                ExtractionRaidEncounterBridge.RegisterSpawnedEncounter(
                    service, entity.Core, plan.Encounter, plan.Seed,
                    plan.Global ? null : plan.Point.SpawnPointId,
                    plan.DeathFlag);
                plan.Materialized = true;
                // The prefab reference is released once the actor exists.
                plan.Prefab = null;
                MaterializedCount++;
                plan.Completion?.TrySetResult(true);
            }
            catch (Exception exception)
            {
                // On any failure, including an incomplete entity, a spawned object is returned to
                // the pool and the plan retries after a second.
                if (entity) AssetsManager.ReturnObjectToPool(entity.gameObject, true, true);
                ReportFailure(plan, exception);
            }
        }

        private static void ReportFailure(PlannedEncounter plan, Exception exception)
        {
            // Every failure delays the plan by one second of realtime, but only the first failure
            // of each plan is logged.
            plan.RetryAfter = GameplayClock.Realtime.Now + 1f;
            if (plan.ReportedFailure) return;
            plan.ReportedFailure = true;
            Debug.LogException(exception);
        }

        /// <summary>
        /// Tears down the installation. Bumping both generations makes pending Create runs and
        /// preparations give up, and each plan's queued work and completion are cancelled. Every
        /// collection and counter is then reset, so the next Initialize starts fresh.
        /// </summary>
        private void StopPlan()
        {
            initialized = false;
            preparingEntry = false;
            preparationGeneration++;
            generation++;
            foreach (PlannedEncounter plan in plans)
            {
                // Queued work can be cancelled only while the world and its driver still exist.
                if (world && world.Driver) world.Driver.Work.Cancel(plan.Key);
                plan.Completion?.TrySetCanceled();
                plan.Prefab = null;
            }
            plans.Clear();
            pointsById.Clear();
            committedEffects.Clear();
            reconciledEffects.Clear();
            MaterializedCount = 0;
            service = null;
            raidId = null;
        }
    }
}
