/*
 * Tracks one game run at a time for analytics. It turns gameplay hooks (run commits, damage,
 * deaths, weapon changes, charges, boss fights, frame times) into counters kept in one saved state
 * object, and into events passed to POBAnalytics.TryLogEvent. HandleRunCommitted starts, resumes
 * or continues a run, and Suspend and End close it; an exception caught in Suspending or Ending
 * rolls the run back to Active. Each event waits in a pending list inside the state until an
 * enqueue succeeds. The state is saved under one run key on SaveGameEvent and loaded into a
 * separate loadedState on LoadGameEvent, which only a resume of the same run id adopts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using DALROVO.CoreSystem;
using DALROVO.POBUtilities;

namespace DALROVO
{
    /// <summary>
    /// 统一的实验级 Run Analytics 追踪器 (V2)。
    ///
    /// 基于 committed start / resume / suspend 生命周期：
    /// - 每条 run-scoped 事件显式携带 event_id、时间戳和 durable 标记
    /// - 可恢复模式自动持久化 run_id 与恢复元信息，Save/Load 可以恢复 analytics state
    /// </summary>
    public static class POBRunAnalyticsTracker
    {
        /// <summary>
        /// Run-scoped save key under which SaveCheckpoint writes the whole state and from which
        /// LoadCheckpoint and the two persisted-run helpers read it back.
        /// </summary>
        private const string SaveKey = "POBRunAnalyticsV2";
        /// <summary>
        /// Written into every new state and into every event's schema_version; LoadCheckpoint
        /// discards a saved state whose version differs.
        /// </summary>
        private const int SchemaVersion = 2;
        /// <summary>
        /// Prefix of every event id made here: "pob2." followed by 32 hex digits for GUID ids or 64
        /// hex digits for SHA-256 ids.
        /// </summary>
        private const string EventIdPrefix = "pob2.";
        /// <summary>
        /// Cap on tracked combat sources including the shared "other" bucket: EnsureCombatSource
        /// admits a new named source only while fewer than 63 exist, so at most 63 named sources
        /// plus "other" are kept.
        /// </summary>
        private const int MaxCombatSourceCount = 64;
        /// <summary>
        /// Cap on lifetime per-entity kill entries copied into the game_start snapshot; the full
        /// count and a truncation flag are reported separately.
        /// </summary>
        private const int MaxLifetimeEntityKillEntries = 256;
        /// <summary>
        /// Frame times are bucketed by whole milliseconds up to this value; longer frames land in
        /// the last bucket and are also counted as over-200ms frames.
        /// </summary>
        private const int FrameTimeHistogramMaxMs = 200;
        /// <summary>
        /// One bin per millisecond from 0 to 200 inclusive, so 201 entries; bin 0 stays empty
        /// because every sample is rounded up to at least 1.
        /// </summary>
        private const int FrameTimeHistogramSize = FrameTimeHistogramMaxMs + 1;

        /// <summary>
        /// The single live run state; every recorder reads and mutates it, and most of them do
        /// nothing while it is null or not Active.
        /// </summary>
        private static POBRunAnalyticsSaveData state;
        /// <summary>
        /// Held apart from the live state until ResumeRun adopts it; a fresh start, a slot change
        /// or a persisted-run helper clears it.
        /// </summary>
        private static POBRunAnalyticsSaveData loadedState;
        /// <summary>
        /// Guards Initialize so its subscriptions are made once per domain; ResetStatics clears it
        /// again.
        /// </summary>
        private static bool initialized;
        /// <summary>
        /// Last positive transition version seen by HandleRunCommittedInternal; a repeat of the
        /// same value is ignored.
        /// </summary>
        private static int lastHandledTransitionVersion;

        /// <summary>
        /// True for Starting, Active, Suspending, Suspended and Resuming, so a suspended run still
        /// counts as active here.
        /// </summary>
        public static bool HasActiveRun => state != null && IsRunAlive(state.LifecycleState);
        public static string CurrentRunId => state?.RunId ?? string.Empty;
        /// <summary>
        /// Never below the elapsed time stored by the last checkpoint; see GetElapsedRunSeconds.
        /// </summary>
        public static float CurrentElapsedRunSeconds => GetElapsedRunSeconds();

        /// <summary>
        /// Runs before any scene loads and clears every static, so a play session started without a
        /// domain reload begins with no run and without slot handlers left over from the previous
        /// session.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            BaseEvent<SlotSwitchedEvent, int>.Unregister(HandleSlotLifecycleChanged);
            BaseEvent<SlotDeletedEvent, int>.Unregister(HandleSlotLifecycleChanged);
            state = null;
            loadedState = null;
            initialized = false;
            lastHandledTransitionVersion = 0;
        }

        /// <summary>
        /// Runs after the first scene load. Each subscription is removed before it is added, so a
        /// second call or a handler left from an earlier session cannot make a handler fire twice.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Initialize()
        {
            if (initialized)
                return;

            initialized = true;
            BaseEvent<SaveGameEvent>.Unregister(SaveCheckpoint);
            BaseEvent<LoadGameEvent>.Unregister(LoadCheckpoint);
            BaseEvent<SaveGameEvent>.Register(SaveCheckpoint);
            BaseEvent<LoadGameEvent>.Register(LoadCheckpoint);
            UnityEngine.Application.quitting -= HandleApplicationQuitting;
            UnityEngine.Application.quitting += HandleApplicationQuitting;
            BaseEvent<SlotSwitchedEvent, int>.Unregister(HandleSlotLifecycleChanged);
            BaseEvent<SlotDeletedEvent, int>.Unregister(HandleSlotLifecycleChanged);
            BaseEvent<SlotSwitchedEvent, int>.Register(HandleSlotLifecycleChanged);
            BaseEvent<SlotDeletedEvent, int>.Register(HandleSlotLifecycleChanged);
        }

        /// <summary>
        /// 由 POBSceneManager 在 committed run transition 之后调用。
        /// 同一 transition version 已处理时直接短路，防止 retry 导致重复事件。
        /// </summary>
        public static void HandleRunCommitted(POBRunEntryAnalyticsContext entryContext, string roomId, int transitionVersion = 0)
        {
            // Analytics failures are logged and swallowed, so they never propagate into the scene
            // transition that called this.
            try
            {
                HandleRunCommittedInternal(entryContext, roomId, transitionVersion);
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogException(exception);
            }
        }

        /// <summary>
        /// Gatekeeper for every committed transition: filters out runs that should not be tracked,
        /// deduplicates by version, then dispatches on the entry intent.
        /// </summary>
        private static void HandleRunCommittedInternal(POBRunEntryAnalyticsContext entryContext, string roomId, int transitionVersion)
        {
            // No run mode means no run is being played, so nothing is started, resumed or counted.
            if (POBSceneManager.CurrentRunMode == GameRunMode.None)
                return;

            // 撤离模式只有处于 ExtractionRaid 路由状态时才建立 run。
            if (POBSceneManager.CurrentRunMode == GameRunMode.Extraction
                && DALROVO.Extraction.ExtractionRouteRuntime.Current
                    != DALROVO.Extraction.ExtractionRouteState.ExtractionRaid)
                return;

            // A missing context is treated as a plain room-to-room continue.
            entryContext ??= POBRunEntryAnalyticsContext.ForIntent(POBRunEntryIntent.Continue);
            // Zero or negative versions are never deduplicated. Example: two calls with version 7
            // dispatch once, while versions 7 then 8 dispatch both. The version is recorded before
            // dispatch, so it counts as handled even if the chosen handler then returns early.
            if (transitionVersion > 0 && transitionVersion == lastHandledTransitionVersion)
                return;
            if (transitionVersion > 0)
                lastHandledTransitionVersion = transitionVersion;

            // Fresh builds a new state, Resume adopts a saved or in-memory state, and any other
            // intent only advances the room counter of the current Active run.
            switch (entryContext.Intent)
            {
                case POBRunEntryIntent.Fresh:
                    BeginFreshRun(entryContext, roomId);
                    break;
                case POBRunEntryIntent.Resume:
                    ResumeRun(entryContext);
                    break;
                default:
                    ContinueRun();
                    break;
            }
        }

        /// <summary>
        /// Returns true only when an Active run was moved to Suspended; any other state, or an
        /// exception, returns false.
        /// </summary>
        public static bool Suspend(string reason)
        {
            try
            {
                return SuspendInternal(reason);
            }
            catch (Exception exception)
            {
                // Rolls back the half-finished transition so that a later Suspend or End still
                // sees an Active run.
                if (state?.LifecycleState == POBRunAnalyticsLifecycleState.Suspending)
                    state.LifecycleState = POBRunAnalyticsLifecycleState.Active;
                UnityEngine.Debug.LogException(exception);
                return false;
            }
        }

        private static bool SuspendInternal(string reason)
        {
            // Only an Active run can be suspended; Starting, Resuming, Suspended and the ending
            // states all return false.
            if (state == null || state.LifecycleState != POBRunAnalyticsLifecycleState.Active)
                return false;

            // Marks the transition so the catch block in Suspend can tell that it stopped midway.
            state.LifecycleState = POBRunAnalyticsLifecycleState.Suspending;
            // Banks equipped time for both weapon slots up to this moment; ResumeRun later
            // restarts the baselines from the elapsed time at resume.
            SettleEquippedTime(GetElapsedRunSeconds());
            // An open charge or boss fight cannot survive a suspend: the charge counts as
            // interrupted and the boss encounter is closed with result "left".
            InterruptActiveCharge();
            EndBossEncounter("left");
            // Checkpoint id and commit sequence come from the scene manager; an extraction run
            // that gets no id falls back to its run id.
            GetCheckpoint(out string checkpointId, out long checkpointSequence);
            // Queued behind any earlier lifecycle events; reasons outside the known list are
            // reported as "unknown".
            state.PendingLifecycleEvents.Add(new POBPendingRunLifecycleEvent
            {
                EventName = "game_suspend",
                EventId = CreateGuidEventId(),
                OccurredAtUnixMs = UtcNowUnixMs(),
                ElapsedRunSeconds = GetElapsedRunSeconds(),
                RoomIndex = state.RoomIndex,
                ReasonOrSource = NormalizeSuspendReason(reason),
                CheckpointId = checkpointId,
                CheckpointCommitSequence = checkpointSequence,
                CheckpointRoomIndex = state.RoomIndex
            });
            // If the flush fails, the suspend event stays in PendingLifecycleEvents for a later
            // flush; the run still becomes Suspended.
            RetryPendingEvents();
            state.LifecycleState = POBRunAnalyticsLifecycleState.Suspended;
            return true;
        }

        /// <summary>
        /// Returns true only when game_end was enqueued during this call; failures leave the built
        /// event pending for the next call.
        /// </summary>
        public static bool End(POBRunTerminationFact fact)
        {
            try
            {
                return EndInternal(fact);
            }
            catch (Exception exception)
            {
                // Same rollback as Suspend: an exception after the Ending mark returns the run to
                // Active, so End can be called again and rebuild the event.
                if (state?.LifecycleState == POBRunAnalyticsLifecycleState.Ending)
                    state.LifecycleState = POBRunAnalyticsLifecycleState.Active;
                UnityEngine.Debug.LogException(exception);
                return false;
            }
        }

        private static bool EndInternal(POBRunTerminationFact fact)
        {
            // A game_end built by an earlier call but not yet enqueued is retried as it stands,
            // with its original properties, id and time, whether or not the run is still alive.
            if (state?.PendingEndEvent != null)
            {
                return RetryPendingEvents()
                    && TryEnqueueEndEvent();
            }

            // Without a pending end, only a run in a live state, Suspended included, can be ended.
            if (state == null || !IsRunAlive(state.LifecycleState))
                return false;

            state.LifecycleState = POBRunAnalyticsLifecycleState.Ending;
            InterruptActiveCharge();
            // A death closes any open boss encounter as "player_died"; every other end reason
            // closes it as "left".
            EndBossEncounter(fact.EndReason == "death" ? "player_died" : "left");
            SettleEquippedTime(GetElapsedRunSeconds());
            // Flushes the start, lifecycle, boss and weapon events queued so far. If the lifecycle
            // prefix cannot be sent, game_end is still built and stored below but not enqueued.
            bool pendingBossEventsDispatched = RetryPendingEvents();

            // Without a DamageCounter instance, every damage figure comes from an empty counter
            // data object.
            DamageCounter.DamageCounterData damageData = MonoSingleton<DamageCounter>.Instance != null
                ? MonoSingleton<DamageCounter>.Instance.SaveData()
                : new DamageCounter.DamageCounterData();
            // Rebuilds per-weapon damage from the counter's source stats and returns the part of
            // the total that no weapon could be credited with.
            float unmappedDamage = ApplyFinalWeaponDamage(damageData);

            // Each summary list is prepared once per run (the flags live in the state) and then
            // flushed; items that fail stay pending for later flushes.
            PrepareWeaponCombatSummaries();
            RetryPendingWeaponCombatSummaries();
            PrepareCombatSourceSummaries();
            RetryPendingCombatSourceSummaries();

            // Ending weapons are captured now; starting weapons come from the start snapshot,
            // which is empty for a state created by a legacy resume.
            POBWeaponAnalyticsSnapshot endingPrimary = CaptureWeapon(WeaponType.Primary);
            POBWeaponAnalyticsSnapshot endingSecondary = CaptureWeapon(WeaponType.Secondary);
            // StringUtilities supplies the base dictionary; keys set below overwrite any entry of
            // the same name.
            Dictionary<string, object> properties = StringUtilities.BuildGameEndAnalyticsProperties()
                ?? new Dictionary<string, object>();
            AddCommonProperties(properties, GetElapsedRunSeconds(), state.RoomIndex);
            properties["seed"] = state.StartSnapshot?.Seed ?? string.Empty;
            properties["difficulty"] = BuildLegacyDifficulty();
            properties["game_mode"] = BuildLegacyGameMode();
            // "win" is the only result that sets is_win.
            properties["is_win"] = fact.Result == "win";
            properties["result"] = fact.Result;
            // end_reason is a contract value derived from Result alone, while end_detail keeps the
            // raw reason the caller passed.
            properties["end_reason"] = NormalizeContractEndReason(fact);
            properties["end_detail"] = fact.EndReason;
            properties["total_time"] = GetElapsedRunSeconds();
            properties["battle_time"] = MonoSingleton<GameTimer>.Instance != null
                ? MonoSingleton<GameTimer>.Instance.BattleTimer
                : 0f;
            // total_rooms comes from the scene manager, while room_index in the common properties
            // is this tracker's own counter.
            properties["total_rooms"] = POBSceneManager.TotalRoomCount;
            properties["total_kills"] = GameProgressManager.SaveData?.RoundKills ?? 0;
            properties["total_damage_dealt"] = damageData.totalDamage;
            properties["unmapped_damage"] = unmappedDamage;
            properties["total_taken"] = damageData.totalDamageTaken;

            // The same three dictionaries go into the properties and into the pending end event,
            // so that NormalizeState can put them back after a reload.
            var damageDealtByType = BuildDamageTypeMap(damageData.damageValues);
            var damageTakenByType = BuildDamageTypeMap(damageData.damageTakenValues);
            var resourcesSpent = BuildResourceMap(GameProgressManager.SaveData?.RoundResourceReduce);
            properties["damage_dealt_by_type"] = damageDealtByType;
            properties["damage_taken_by_type"] = damageTakenByType;
            properties["resources_spent"] = resourcesSpent;
            AddWeaponProperties(properties, "starting_primary", state.StartSnapshot?.Primary);
            AddWeaponProperties(properties, "starting_secondary", state.StartSnapshot?.Secondary);
            AddWeaponProperties(properties, "ending_primary", endingPrimary);
            AddWeaponProperties(properties, "ending_secondary", endingSecondary);
            properties["weapon_progression_count"] = state.WeaponProgressionCount;
            properties["boss_encounter_count"] = state.BossEncounterCount;
            properties["boss_kill_count"] = state.BossKillCount;
            properties["combat_source_count"] = state.CombatSources.Count;
            // True once at least one new source was redirected into "other" because the source cap
            // was reached.
            properties["combat_source_overflowed"] = state.CombatSourceOverflowObservationCount > 0;
            properties["combat_source_overflow_observation_count"] = state.CombatSourceOverflowObservationCount;
            properties["charge_started_count"] = state.Charge.StartedCount;
            properties["charge_released_count"] = state.Charge.ReleasedCount;
            properties["charge_cancelled_count"] = state.Charge.CancelledCount;
            properties["charge_interrupted_count"] = state.Charge.InterruptedCount;
            properties["damage_taken_while_charging"] = state.Charge.DamageTakenWhileCharging;
            AddFrameTimeProperties(properties);
            // Killer and lethal-hit details are added only for death endings.
            if (fact.EndReason == "death")
                AddDeathProperties(properties);

            // 结算事实先存入 run-scoped 状态，直到成功 enqueue；重试时复用同一 event id。
            state.EndEventId = string.IsNullOrEmpty(state.EndEventId) ? CreateDeterministicRunEventId("game_end", state.RunId) : state.EndEventId;
            state.EndOccurredAtUnixMs = state.EndOccurredAtUnixMs > 0L ? state.EndOccurredAtUnixMs : UtcNowUnixMs();
            state.PendingEndEvent = new POBPendingRunEndEvent
            {
                EventId = state.EndEventId,
                OccurredAtUnixMs = state.EndOccurredAtUnixMs,
                Properties = properties,
                DamageDealtByType = damageDealtByType,
                DamageTakenByType = damageTakenByType,
                ResourcesSpent = resourcesSpent
            };

            // game_end is attempted only if the flush above got its lifecycle prefix out;
            // otherwise it stays pending for the next End call.
            return pendingBossEventsDispatched && TryEnqueueEndEvent();
        }

        /// <summary>
        /// With no pending end, returns whether an end was already enqueued. Otherwise it sends the
        /// lifecycle prefix first, then game_end, and on success moves the run to Ended.
        /// </summary>
        private static bool TryEnqueueEndEvent()
        {
            POBPendingRunEndEvent pendingEnd = state?.PendingEndEvent;
            if (pendingEnd == null)
                return state?.EndEnqueued == true;
            if (!TryEnqueueRunLifecyclePrefix())
                return false;

            state.LifecycleState = POBRunAnalyticsLifecycleState.Ending;
            pendingEnd.Properties ??= new Dictionary<string, object>();
            // Refreshed at send time, because a game_start that only succeeded on a retry after
            // the end was built would otherwise be reported as missing.
            pendingEnd.Properties["has_game_start"] = state.HasGameStart;
            state.EndEnqueued = POBAnalytics.TryLogEvent(
                "game_end",
                pendingEnd.Properties,
                new POBAnalyticsEventOptions(pendingEnd.EventId, pendingEnd.OccurredAtUnixMs, true));
            // On failure the pending end and the Ending state are kept, so the next End call takes
            // the retry branch.
            if (!state.EndEnqueued)
            {
                UnityEngine.Debug.LogWarning($"[AnalyticsV2] Durable game_end enqueue failed for run '{state.RunId}'.");
                return false;
            }

            // With the pending end cleared, later calls into this method just report the stored
            // EndEnqueued flag.
            state.PendingEndEvent = null;
            state.LifecycleState = POBRunAnalyticsLifecycleState.Ended;
            return true;
        }

        /// <summary>
        /// 在清除存档前闭合仍存活的 analytics run；进程内状态已结束或丢失时，
        /// 从存档中恢复未结束的状态后再结算。
        /// </summary>
        public static bool EndPersistedRunBeforeClear(POBRunTerminationFact fact)
        {
            // Falls back to the saved copy only when nothing live is held or the live run already
            // ended; a saved state without a run id, or one already Ended, gives false and leaves
            // the live state untouched.
            if (state == null || state.LifecycleState == POBRunAnalyticsLifecycleState.Ended)
            {
                var persistedState = SaveUtilities.LoadRunKey<POBRunAnalyticsSaveData>(
                    SaveKey,
                    null);
                if (persistedState == null
                    || string.IsNullOrEmpty(persistedState.RunId)
                    || persistedState.LifecycleState == POBRunAnalyticsLifecycleState.Ended)
                    return false;

                // The adopted state replaces both the in-memory state and any loadedState, so End
                // works on the persisted run.
                state = persistedState;
                NormalizeState(state);
                loadedState = null;
            }

            return End(fact);
        }

        /// <summary>
        /// 在清除运行模式前暂停可恢复的 analytics run；进程内状态已结束或丢失时，
        /// 从存档中恢复。没有可恢复的状态时返回 false。
        /// </summary>
        public static bool SuspendPersistedRunBeforeModeClear(string reason)
        {
            // Same recovery as EndPersistedRunBeforeClear; Suspend then succeeds only if the
            // recovered state is Active, so a saved run that is already Suspended returns false.
            if (state == null || state.LifecycleState == POBRunAnalyticsLifecycleState.Ended)
            {
                var persistedState = SaveUtilities.LoadRunKey<POBRunAnalyticsSaveData>(
                    SaveKey,
                    null);
                if (persistedState == null
                    || string.IsNullOrEmpty(persistedState.RunId)
                    || persistedState.LifecycleState == POBRunAnalyticsLifecycleState.Ended)
                    return false;

                state = persistedState;
                NormalizeState(state);
                loadedState = null;
            }

            return Suspend(reason);
        }

        /// <summary>
        /// Called for each hit on the player. It updates the source's hit tally and the charge
        /// damage, then overwrites the death snapshot, so the last hit recorded before a death
        /// holds the lethal-hit values.
        /// </summary>
        public static void RecordPlayerDamageTaken(
            DALROVO.Utilities.Interfaces.DamageData damageData,
            float hpBeforeHit,
            float maxHp)
        {
            if (state == null || !IsRunAlive(state.LifecycleState))
                return;

            // The source id is the attacking core's id when it has one, else the id from the
            // damage source info, else "unknown".
            string sourceId = ResolveDamageSourceId(damageData);
            float damageAmount = damageData.DamageAmount;
            // NaN, infinite, zero and negative amounts are not counted as combat source hits.
            if (!float.IsNaN(damageAmount) && !float.IsInfinity(damageAmount) && damageAmount > 0f)
            {
                RecordCombatSourceHit(
                    sourceId,
                    ResolveCombatSourceKind(damageData.SourceCore, sourceId),
                    damageAmount);
            }

            // 蓄力期间受到的伤害累加到整体统计与当前武器概要。
            if (state.Charge.Active)
            {
                // Added to the run-wide charge tally and to the summary of the weapon being
                // charged, when that summary exists.
                state.Charge.DamageTakenWhileCharging += damageData.DamageAmount;
                if (state.WeaponSummaries.TryGetValue(state.Charge.WeaponSummaryKey, out var charged))
                    charged.DamageTakenWhileCharging += damageData.DamageAmount;
            }

            // HpBeforeLethalHit and MaxHpAtDeath are set only here; HandleConfirmedPlayerDeath
            // keeps them and overwrites the killer and damage.
            state.Death ??= new POBDeathAnalyticsSnapshot();
            state.Death.IsValid = true;
            state.Death.KillerId = sourceId;
            state.Death.LethalHitDamage = damageData.DamageAmount;
            state.Death.HpBeforeLethalHit = hpBeforeHit;
            state.Death.MaxHpAtDeath = maxHp;
        }

        /// <summary>
        /// Completes the death snapshot, credits the killer source with the death, closes the boss
        /// encounter and the charge, and ends non-extraction runs as a loss.
        /// </summary>
        public static void HandleConfirmedPlayerDeath(DALROVO.Utilities.Interfaces.DamageData damageData)
        {
            if (state == null || !IsRunAlive(state.LifecycleState))
                return;

            // 只处理玩家本体的死亡；撤离模式不在此处结算。
            if (damageData.TargetCore != null && !damageData.TargetCore.IsPlayer)
                return;

            state.Death ??= new POBDeathAnalyticsSnapshot();
            state.Death.IsValid = true;
            state.Death.KillerId = ResolveDamageSourceId(damageData);
            state.Death.LethalHitDamage = damageData.DamageAmount;
            state.Death.DeathRoomId = POBSceneManager.CurrentRoomName ?? string.Empty;
            // A boss id is recorded only if an encounter is still open at the moment of death.
            state.Death.ActiveBossId = state.ActiveBossEncounter?.Active == true ? state.ActiveBossEncounter.BossId : string.Empty;
            // The killer source is created if needed, so it appears in the combat source summaries
            // even if none of its hits were counted.
            EnsureCombatSource(
                state.Death.KillerId,
                ResolveCombatSourceKind(damageData.SourceCore, state.Death.KillerId)).CausedPlayerDeath = true;
            // Closed here first so the encounter ends as "player_died"; the later End call then
            // finds no open encounter.
            EndBossEncounter("player_died");
            InterruptActiveCharge();

            // Extraction runs stay alive here and are ended by a separate End call.
            if (state.RunMode != "extraction")
                End(POBRunTerminationFact.Loss("death"));
        }

        /// <summary>
        /// Counts a spawn for enemy and boss entities only, keyed by core id; other entity types
        /// and destroyed cores are ignored.
        /// </summary>
        public static void RecordHostileSpawned(Core core, EntityType entityType)
        {
            if (state == null || state.LifecycleState != POBRunAnalyticsLifecycleState.Active)
                return;
            if (!core || (entityType != EntityType.Enemy && entityType != EntityType.BossEnemy))
                return;

            RecordCombatSourceSpawn(ResolveCoreId(core), ResolveCombatSourceKind(entityType));
        }

        /// <summary>
        /// Counts a player-side kill; unlike spawns, any entity type is accepted and mapped to its
        /// source kind.
        /// </summary>
        public static void RecordHostileKilled(Core core)
        {
            if (state == null || state.LifecycleState != POBRunAnalyticsLifecycleState.Active || core == null)
                return;

            RecordCombatSourceKill(ResolveCoreId(core), ResolveCombatSourceKind(core.EntityType));
        }

        /// <summary>
        /// 帧时间统计入口。仅在 Gameplay 状态且生命周期为 Active 时记录；
        /// 分位数只由整数直方图推导，不按帧保存历史数据。
        /// </summary>
        public static void RecordGameplayFrameTime(float unscaledDeltaTime)
        {
            if (state == null
                || state.LifecycleState != POBRunAnalyticsLifecycleState.Active
                || GameManager.CurrentGameState != GameState.Gameplay)
                return;

            // The sample method repeats the Active check and also rejects zero, negative and
            // non-finite deltas.
            RecordGameplayFrameTimeSample(unscaledDeltaTime);
        }

        /// <summary>
        /// Turns a committed weapon status change on the player into at most one weapon_progression
        /// event per real change, compared against the slot's stored baseline.
        /// </summary>
        public static void RecordWeaponStatusCommitted(Core core, WeaponType weaponType, WeaponStatus status)
        {
            if (state == null || state.LifecycleState != POBRunAnalyticsLifecycleState.Active)
                return;
            if (core == null || !core.IsPlayer || status?.WeaponData == null)
                return;
            // Temporary equips and their restores matter nothing to analytics and are dropped
            // entirely.
            if (status.MutationReason == WeaponMutationReason.TemporaryEquip
                || status.MutationReason == WeaponMutationReason.TemporaryRestore)
                return;

            // Every weapon type other than Primary is tracked under the "secondary" slot.
            string slot = ToWeaponSlot(weaponType);
            POBWeaponAnalyticsSnapshot after = CaptureWeapon(status);
            if (status.MutationReason == WeaponMutationReason.Restore)
            {
                // Run start / resume 是新的全量基线，不得伪装成 progression。
                SetWeaponBaseline(slot, after, status, GetElapsedRunSeconds());
                return;
            }

            // A slot without a baseline compares against an empty snapshot, which makes the change
            // an "acquire".
            state.WeaponBaselines.TryGetValue(
                slot,
                out var previousBaseline
            );
            // The clone keeps the event's "before" independent of later baseline changes.
            POBWeaponAnalyticsSnapshot before = previousBaseline?.Snapshot?.Clone()
                ?? new POBWeaponAnalyticsSnapshot();
            // An unchanged snapshot still re-registers source ids, because the status can carry
            // ids such as extra abilities that the snapshot comparison does not look at.
            if (WeaponSnapshotsEqual(before, after))
            {
                RegisterWeaponSources(status, EnsureWeaponSummary(slot, after).Key);
                return;
            }

            // Equipped time up to now is credited to the old weapon's summary before the baseline
            // switches to the new weapon.
            SettleWeaponSlot(slot, GetElapsedRunSeconds());
            string changeKind = ResolveWeaponChangeKind(before, after);
            string lineageKey = BuildWeaponSummaryKey(slot, after.WeaponId);
            // True only the first time a lineage (slot plus weapon id) crosses into its cap.
            // Example: max 5, before 4, after 5 adds the key and gives true; a later 4 to 5 on the
            // same lineage finds the key present and gives false. Add runs only when the three
            // earlier conditions hold.
            bool reachedEnhancementCap = after.MaxEnhancement > 0
                && before.Enhancement < after.MaxEnhancement
                && after.Enhancement >= after.MaxEnhancement
                && state.EnhancementCapReachedLineages.Add(lineageKey);
            SetWeaponBaseline(slot, after, status, GetElapsedRunSeconds());
            state.WeaponProgressionCount++;

            // Stored first and removed only after a successful enqueue, so a failed send is
            // retried by later flushes.
            var pending = new POBPendingWeaponProgressionEvent
            {
                EventId = CreateGuidEventId(),
                OccurredAtUnixMs = UtcNowUnixMs(),
                ElapsedRunSeconds = GetElapsedRunSeconds(),
                RoomIndex = state.RoomIndex,
                WeaponSlot = slot,
                ChangeKind = changeKind,
                Before = before,
                After = after.Clone(),
                ReachedEnhancementCap = reachedEnhancementCap
            };
            state.PendingWeaponEvents.Add(pending);
            TryEnqueueWeaponProgressionEvent(pending);
        }

        /// <summary>
        /// Opens a charge window for one weapon, first interrupting any window still open, and
        /// counts the start run-wide and on the weapon's summary when one exists.
        /// </summary>
        public static void BeginCharge(WeaponType weaponType, string weaponId)
        {
            if (state == null || state.LifecycleState != POBRunAnalyticsLifecycleState.Active)
                return;

            if (state.Charge.Active)
                InterruptActiveCharge();

            string summaryKey = BuildWeaponSummaryKey(ToWeaponSlot(weaponType), weaponId);
            state.Charge.Active = true;
            // The layer flag starts false, so a release before MarkChargeLayerReached counts as a
            // cancel.
            state.Charge.HasChargeLayer = false;
            state.Charge.WeaponSummaryKey = summaryKey;
            state.Charge.StartedCount++;
            if (state.WeaponSummaries.TryGetValue(summaryKey, out var summary))
                summary.ChargeStartedCount++;
        }

        /// <summary>
        /// Acts only inside an open window; ReleaseOrCancelCharge reads the flag to tell a release
        /// from a cancel.
        /// </summary>
        public static void MarkChargeLayerReached()
        {
            if (state?.Charge?.Active == true)
                state.Charge.HasChargeLayer = true;
        }

        /// <summary>
        /// Closes the window as released if the charge layer was reached, otherwise as cancelled;
        /// without an open window nothing is counted.
        /// </summary>
        public static void ReleaseOrCancelCharge()
        {
            if (state?.Charge?.Active != true)
                return;

            if (state.Charge.HasChargeLayer)
            {
                state.Charge.ReleasedCount++;
                IncrementSummaryCharge(state.Charge.WeaponSummaryKey, released: true);
            }
            else
            {
                state.Charge.CancelledCount++;
                IncrementSummaryCharge(state.Charge.WeaponSummaryKey, cancelled: true);
            }

            CloseChargeWindow();
        }

        /// <summary>
        /// Closes any open window as interrupted. Suspend, End, a confirmed death, a room change, a
        /// resume and a new BeginCharge all call it.
        /// </summary>
        public static void InterruptActiveCharge()
        {
            if (state?.Charge?.Active != true)
                return;

            state.Charge.InterruptedCount++;
            IncrementSummaryCharge(state.Charge.WeaponSummaryKey, interrupted: true);
            CloseChargeWindow();
        }

        /// <summary>
        /// Interrupts only when the named slot and weapon own the open window; on a mismatch the
        /// window keeps running.
        /// </summary>
        public static void InterruptCharge(WeaponType weaponType, string weaponId)
        {
            if (state?.Charge?.Active != true)
                return;

            string summaryKey = BuildWeaponSummaryKey(ToWeaponSlot(weaponType), weaponId);
            if (!string.Equals(state.Charge.WeaponSummaryKey, summaryKey, StringComparison.Ordinal))
                return;

            InterruptActiveCharge();
        }

        /// <summary>
        /// Starts a boss encounter, closing any open one as "left". It stores the current
        /// damage-taken and charge counters so EndBossEncounter can report per-encounter deltas.
        /// </summary>
        public static void BeginBossEncounter(string bossId, int bossCount)
        {
            if (state == null || state.LifecycleState != POBRunAnalyticsLifecycleState.Active)
                return;

            if (state.ActiveBossEncounter?.Active == true)
                EndBossEncounter("left");

            state.BossEncounterCount++;
            // An empty id becomes "unknown" and a count below 1 becomes 1; the encounter index is
            // the run-wide encounter count after incrementing.
            state.ActiveBossEncounter = new POBBossEncounterAnalyticsState
            {
                Active = true,
                BossId = string.IsNullOrEmpty(bossId) ? "unknown" : bossId,
                BossCount = Math.Max(1, bossCount),
                EncounterIndex = state.BossEncounterCount,
                StartedAtElapsedSeconds = GetElapsedRunSeconds(),
                DamageTakenAtStart = MonoSingleton<DamageCounter>.Instance != null
                    ? MonoSingleton<DamageCounter>.Instance.TotalDamageTaken
                    : 0f,
                ChargeStartedAtStart = state.Charge.StartedCount,
                ChargeReleasedAtStart = state.Charge.ReleasedCount,
                ChargeCancelledAtStart = state.Charge.CancelledCount,
                ChargeInterruptedAtStart = state.Charge.InterruptedCount,
                ChargeDamageTakenAtStart = state.Charge.DamageTakenWhileCharging
            };
        }

        /// <summary>
        /// Keeps the highest phase seen, so phases reported out of order never lower it.
        /// </summary>
        public static void RecordBossPhase(int phase)
        {
            if (state?.ActiveBossEncounter?.Active != true)
                return;

            state.ActiveBossEncounter.MaxPhaseReached = Math.Max(state.ActiveBossEncounter.MaxPhaseReached, phase);
        }

        /// <summary>
        /// Builds a boss_encounter_end event from the current counters minus those stored at the
        /// start; without a DamageCounter the damage delta is clamped at 0.
        /// </summary>
        public static void EndBossEncounter(string result)
        {
            if (state?.ActiveBossEncounter?.Active != true)
                return;

            var encounter = state.ActiveBossEncounter;
            float elapsed = GetElapsedRunSeconds();
            float totalDamageTaken = MonoSingleton<DamageCounter>.Instance != null
                ? MonoSingleton<DamageCounter>.Instance.TotalDamageTaken
                : 0f;

            // Example: ChargeStartedAtStart 10 with StartedCount now 14 gives charge_started_count
            // 4; damage taken of 120 at the start and 200 now gives player_damage_taken 80.
            var pending = new POBPendingBossEncounterEvent
            {
                EventId = CreateGuidEventId(),
                OccurredAtUnixMs = UtcNowUnixMs(),
                ElapsedRunSeconds = elapsed,
                RoomIndex = state.RoomIndex,
                BossId = encounter.BossId,
                BossCount = encounter.BossCount,
                EncounterIndex = encounter.EncounterIndex,
                Result = NormalizeBossResult(result),
                DurationSeconds = Math.Max(0f, elapsed - encounter.StartedAtElapsedSeconds),
                PlayerDamageTaken = Math.Max(0f, totalDamageTaken - encounter.DamageTakenAtStart),
                MaxPhaseReached = encounter.MaxPhaseReached,
                PrimaryWeapon = CaptureWeapon(WeaponType.Primary),
                ChargeStartedCount = state.Charge.StartedCount - encounter.ChargeStartedAtStart,
                ChargeReleasedCount = state.Charge.ReleasedCount - encounter.ChargeReleasedAtStart,
                ChargeCancelledCount = state.Charge.CancelledCount - encounter.ChargeCancelledAtStart,
                ChargeInterruptedCount = state.Charge.InterruptedCount - encounter.ChargeInterruptedAtStart,
                DamageTakenWhileCharging = state.Charge.DamageTakenWhileCharging - encounter.ChargeDamageTakenAtStart
            };

            // Only a normalized "killed" result raises the kill count; unknown results have
            // already become "left".
            if (pending.Result == "killed")
                state.BossKillCount++;

            // A fresh inactive object replaces the encounter instead of null, so later checks and
            // saves always find a non-null, inactive encounter.
            state.ActiveBossEncounter = new POBBossEncounterAnalyticsState();
            // Boss events are sent without the durable flag and removed from the list only on
            // success.
            state.PendingBossEvents.Add(pending);
            TryEnqueueBossEvent(pending);
        }

        /// <summary>
        /// 获取当前存活 run 的 run_id 与 elapsed run 时间；
        /// 仅在 Starting / Active / Resuming 状态下返回 true。
        /// </summary>
        public static bool TryGetActiveRunContext(out string runId, out float elapsedRunSeconds)
        {
            // Suspending and Suspended runs give false here, even though HasActiveRun is true for
            // them.
            return TryGetActiveRunDiagnosticsContext(
                out runId,
                out _,
                out elapsedRunSeconds,
                out _);
        }

        /// <summary>
        /// 诊断用的当前 run 上下文；不处于存活状态时输出默认值并返回 false。
        /// </summary>
        internal static bool TryGetActiveRunDiagnosticsContext(
            out string runId,
            out string runMode,
            out float elapsedRunSeconds,
            out int roomIndex)
        {
            if (state != null)
            {
                switch (state.LifecycleState)
                {
                    case POBRunAnalyticsLifecycleState.Starting:
                    case POBRunAnalyticsLifecycleState.Active:
                    case POBRunAnalyticsLifecycleState.Resuming:
                        runId = state.RunId ?? string.Empty;
                        runMode = state.RunMode ?? "unknown";
                        float elapsed = GetElapsedRunSeconds();
                        // A non-finite elapsed time is reported as 0 and a negative one is clamped
                        // to 0, as is a negative room index.
                        elapsedRunSeconds = float.IsNaN(elapsed) || float.IsInfinity(elapsed)
                            ? 0f
                            : Math.Max(0f, elapsed);
                        roomIndex = Math.Max(0, state.RoomIndex);
                        return true;
                }
            }

            runId = string.Empty;
            runMode = "unknown";
            elapsedRunSeconds = 0f;
            roomIndex = 0;
            return false;
        }

        /// <summary>
        /// Starts tracking a brand-new run, sends game_start, and counts the hostiles already
        /// present.
        /// </summary>
        private static void BeginFreshRun(POBRunEntryAnalyticsContext context, string roomId)
        {
            // A fresh run may get a new GUID in Tutorial, Training or Tower mode, but never takes
            // its id from loaded or in-memory state.
            if (!TryResolveRunId(context, allowFallback: true, allowStateFallback: false, out string runId))
                return;

            // A repeated fresh commit for the run already live does nothing, so game_start is not
            // built twice.
            if (state != null && IsRunAlive(state.LifecycleState) && string.Equals(state.RunId, runId, StringComparison.Ordinal))
                return;

            // Discards any loaded checkpoint, so a later resume cannot adopt state from another
            // run.
            loadedState = null;
            state = CreateBaseState(context, runId, "fresh", "committed_start");
            state.LifecycleState = POBRunAnalyticsLifecycleState.Starting;
            // The room index starts at 1, and only ContinueRun advances it.
            state.RoomIndex = 1;
            state.StartSnapshot = CaptureStartSnapshot(context, roomId);
            state.PlayerProgressSnapshot = CapturePlayerProgressSnapshot();
            InitializeWeaponBaselines(GetElapsedRunSeconds());
            // The id depends only on the run id, so every retry of this start shares it.
            state.StartEventId = CreateDeterministicRunEventId("game_start", runId);
            state.StartOccurredAtUnixMs = UtcNowUnixMs();
            // A failed enqueue leaves StartEnqueued false; because the origin is "fresh", the next
            // flush retries game_start before it sends anything else.
            TryEnqueueStart();
            state.LifecycleState = POBRunAnalyticsLifecycleState.Active;
            // Must follow the switch to Active, since RecordHostileSpawned ignores calls in any
            // other state; enemies already in the scene are counted as spawns this way.
            RecordExistingActiveHostiles();
        }

        /// <summary>
        /// Re-attaches tracking to a run being continued from a checkpoint, adopting its saved
        /// state when one exists, and queues a game_resume event.
        /// </summary>
        private static void ResumeRun(POBRunEntryAnalyticsContext context)
        {
            GameRunMode currentMode = POBSceneManager.CurrentRunMode;
            // Only these modes may invent a GUID when no id is found; the state fallback lets
            // loaded or live ids fill the gap first.
            bool allowFallback = currentMode == GameRunMode.Tower
                || currentMode == GameRunMode.Tutorial
                || currentMode == GameRunMode.Training;
            if (!TryResolveRunId(context, allowFallback, allowStateFallback: true, out string runId))
                return;

            // Resuming the run that is already Active does nothing.
            if (state != null && state.LifecycleState == POBRunAnalyticsLifecycleState.Active && string.Equals(state.RunId, runId, StringComparison.Ordinal))
                return;

            // Prefers the in-memory state of the same run, else the loaded checkpoint; loadedState
            // is consumed either way.
            var restored = state != null && state.RunId == runId ? state : loadedState;
            loadedState = null;
            // A loaded state from another run is dropped with a warning, and a new legacy state is
            // built instead.
            if (restored != null && restored.RunId != runId)
            {
                UnityEngine.Debug.LogWarning($"[AnalyticsV2] Ignored run state '{restored.RunId}' while resuming '{runId}'.");
                restored = null;
            }

            // Without state for this run, a new one is built with origin "legacy_resume". That
            // origin is not "fresh", so no game_start is ever sent for it and its events report
            // has_game_start false.
            bool isNewOwner = restored == null;
            state = restored ?? CreateBaseState(context, runId, "legacy_resume", "unknown");
            NormalizeState(state);
            if (isNewOwner)
            {
                state.HasGameStart = false;
                state.StartEnqueued = false;
                // The room counter is seeded from the scene manager's total, at least 1, since
                // this run's count was never tracked.
                state.RoomIndex = Math.Max(1, POBSceneManager.TotalRoomCount);
                state.StartSnapshot = new POBRunStartSnapshot();
            }

            state.LifecycleState = POBRunAnalyticsLifecycleState.Resuming;
            // A charge open in the saved state cannot continue across the reload, so it is counted
            // as interrupted.
            if (state.Charge?.Active == true)
                InterruptActiveCharge();
            // Baselines are retaken from the current inventory, so differences that arose while
            // the run was suspended produce no progression event.
            InitializeWeaponBaselines(GetElapsedRunSeconds());
            GetCheckpoint(out string checkpointId, out long checkpointSequence);
            state.PendingLifecycleEvents.Add(new POBPendingRunLifecycleEvent
            {
                EventName = "game_resume",
                EventId = CreateGuidEventId(),
                OccurredAtUnixMs = UtcNowUnixMs(),
                ElapsedRunSeconds = GetElapsedRunSeconds(),
                RoomIndex = state.RoomIndex,
                ReasonOrSource = ResolveResumeSource(context),
                CheckpointId = checkpointId,
                CheckpointCommitSequence = checkpointSequence,
                CheckpointRoomIndex = state.RoomIndex,
                ResumePrimaryWeapon = CaptureWeapon(WeaponType.Primary)
            });
            // The resume event is sent only after any earlier pending lifecycle event, such as a
            // suspend that has not gone out yet.
            RetryPendingEvents();
            state.LifecycleState = POBRunAnalyticsLifecycleState.Active;
            // Only a newly built state counts existing hostiles, since an adopted state already
            // holds its spawn counts.
            if (isNewOwner)
                RecordExistingActiveHostiles();
        }

        /// <summary>
        /// Marks a room transition: the charge and boss windows are closed, the room counter
        /// advances, and pending events get another send attempt.
        /// </summary>
        private static void ContinueRun()
        {
            if (state == null || state.LifecycleState != POBRunAnalyticsLifecycleState.Active)
                return;

            InterruptActiveCharge();
            EndBossEncounter("left");
            state.RoomIndex++;
            RetryPendingEvents();
        }

        /// <summary>
        /// Builds an Idle state whose mode, difficulty and extraction settings are fixed at
        /// creation; the callers set the lifecycle and the snapshots.
        /// </summary>
        private static POBRunAnalyticsSaveData CreateBaseState(POBRunEntryAnalyticsContext context, string runId, string origin, string snapshotQuality)
        {
            GameRunMode mode = POBSceneManager.CurrentRunMode;
            // Extraction runs report difficulty "extraction" with amount 0 and carry the three
            // extraction fields; other modes leave those empty or false.
            bool isExtraction = mode == GameRunMode.Extraction;
            return new POBRunAnalyticsSaveData
            {
                StateSchemaVersion = SchemaVersion,
                LifecycleState = POBRunAnalyticsLifecycleState.Idle,
                RunId = runId,
                RunMode = ResolveStableRunMode(mode),
                DifficultyType = isExtraction ? "extraction" : ResolveDifficultyType(DifficultyPanel.CurrentDifficultyType),
                DifficultyAmount = isExtraction
                    ? 0
                    : DifficultyPanel.CurrentDifficultyAmount,
                AnalyticsStateOrigin = origin,
                StartSnapshotQuality = snapshotQuality,
                HasGameStart = false,
                IsDebugRun = UnityEngine.Application.isEditor || GameManager.CheatMode,
                ExtractionCorpseLossTier = isExtraction
                    ? NormalizeExtractionTier(context.ExtractionCorpseLossTier, "default")
                    : string.Empty,
                ExtractionEnemyDamageTier = isExtraction
                    ? NormalizeExtractionTier(context.ExtractionEnemyDamageTier, "normal")
                    : string.Empty,
                ExtractionRareLootDisabled = isExtraction && context.ExtractionRareLootDisabled
            };
        }

        /// <summary>
        /// Without a player instance, the class fields are empty and 0, and both weapons come out
        /// as empty snapshots.
        /// </summary>
        private static POBRunStartSnapshot CaptureStartSnapshot(POBRunEntryAnalyticsContext context, string roomId)
        {
            var player = PersistentSingleton<Player>.Instance;
            return new POBRunStartSnapshot
            {
                Seed = ResolveSeed(context),
                PlayerClass = player != null ? ToStableSnakeCase(player.CurrentClassType.ToString()) : string.Empty,
                ClassTier = player != null ? Convert.ToInt32(player.CurrentClassTier) : 0,
                Primary = CaptureWeapon(WeaponType.Primary),
                Secondary = CaptureWeapon(WeaponType.Secondary),
                StartRoomId = roomId ?? string.Empty
            };
        }

        /// <summary>
        /// Any exception while reading lifetime progress gives a snapshot that holds only the slot
        /// index, so a failing progress load does not stop the start snapshot.
        /// </summary>
        private static POBPlayerProgressAnalyticsSnapshot CapturePlayerProgressSnapshot()
        {
            int slotIndex = SaveUtilities.CurrentSlotIndex;
            try
            {
                // The slot's progress is loaded on demand before its availability is checked.
                GameProgressManager.EnsureLoadedForCurrentSlot();
                return GameProgressManager.IsProgressDataAvailableForCurrentSlot
                    ? BuildPlayerProgressSnapshot(GameProgressManager.SaveData, slotIndex)
                    : new POBPlayerProgressAnalyticsSnapshot
                    {
                        SaveSlotIndex = slotIndex
                    };
            }
            catch (Exception exception)
            {
                UnityEngine.Debug.LogWarning(
                    $"[AnalyticsV2] Local progress snapshot unavailable for slot {slotIndex}: " +
                    exception.Message);
                return new POBPlayerProgressAnalyticsSnapshot
                {
                    SaveSlotIndex = slotIndex
                };
            }
        }

        /// <summary>
        /// A null progress is treated as an empty progress object, and every numeric field is
        /// clamped to at least 0.
        /// </summary>
        internal static POBPlayerProgressAnalyticsSnapshot BuildPlayerProgressSnapshot(
            ProgressSaveData progress,
            int slotIndex)
        {
            if (progress == null)
                progress = new ProgressSaveData();

            var snapshot = new POBPlayerProgressAnalyticsSnapshot
            {
                SaveSlotIndex = slotIndex,
                IsAvailable = true,
                TotalKills = Math.Max(0, progress.TotalKills),
                DeathTimes = Math.Max(0, progress.DeathTimes),
                FinishTimes = Math.Max(0, progress.FinishTimes),
                TotalPlaySeconds = Math.Max(0f, progress.TotalPlayTime),
                HighestTotalRoomProgress = Math.Max(0, progress.HighestTotalRoomProgress),
                HighestLevelType = ToStableSnakeCase(progress.HighestLevelType.ToString())
            };

            // Dictionary order is arbitrary. Sort by kill count, then by id, so the
            // capped copy is reproducible.
            var validEntries = (progress.EntityKills ?? new Dictionary<string, int>())
                .Where(pair => !string.IsNullOrWhiteSpace(pair.Key) && pair.Value > 0)
                .OrderByDescending(pair => pair.Value)
                .ThenBy(pair => pair.Key, StringComparer.Ordinal)
                .ToList();
            // Counts every valid entry before the cap. Example: 300 valid entries give a count of
            // 300, truncated true, and the 256 highest kill counts copied.
            snapshot.EntityKillEntityCount = validEntries.Count;
            snapshot.EntityKillsTruncated =
                validEntries.Count > MaxLifetimeEntityKillEntries;
            foreach (var pair in validEntries.Take(MaxLifetimeEntityKillEntries))
            {
                snapshot.EntityKills[pair.Key] = pair.Value;
            }
            return snapshot;
        }

        /// <summary>
        /// Sends game_start at most once per state, and only for a state with a start id, which
        /// BeginFreshRun sets.
        /// </summary>
        private static void TryEnqueueStart()
        {
            if (state == null || state.StartEnqueued || string.IsNullOrEmpty(state.StartEventId))
                return;

            // Set before the properties are built so the event itself reports has_game_start true;
            // it is reset to the real outcome right after.
            state.HasGameStart = true;
            // The start event always reports elapsed 0 and room 1, whatever the current values
            // are.
            var properties = BuildCommonProperties(0f, 1);
            properties["seed"] = state.StartSnapshot?.Seed ?? string.Empty;
            properties["player_class"] = state.StartSnapshot?.PlayerClass ?? string.Empty;
            properties["class_tier"] = state.StartSnapshot?.ClassTier ?? 0;
            AddWeaponProperties(properties, "starting_primary", state.StartSnapshot?.Primary);
            AddWeaponProperties(properties, "starting_secondary", state.StartSnapshot?.Secondary);
            properties["start_room_id"] = state.StartSnapshot?.StartRoomId ?? string.Empty;
            AddPlayerProgressProperties(properties, state.PlayerProgressSnapshot);

            state.StartEnqueued = POBAnalytics.TryLogEvent("game_start", properties,
                new POBAnalyticsEventOptions(state.StartEventId, state.StartOccurredAtUnixMs, true));
            state.HasGameStart = state.StartEnqueued;
            if (!state.StartEnqueued)
                UnityEngine.Debug.LogWarning($"[AnalyticsV2] Durable game_start enqueue failed for run '{state.RunId}'.");
        }

        /// <summary>
        /// Returns false and sends nothing else while the prefix is blocked. Otherwise it tries
        /// every pending boss and weapon event and both summary lists, and returns true even if
        /// some of those fail.
        /// </summary>
        private static bool RetryPendingEvents()
        {
            if (!TryEnqueueRunLifecyclePrefix())
                return false;

            // The loops run backward because each successful enqueue removes the event from the
            // list being walked.
            for (int i = state.PendingBossEvents.Count - 1; i >= 0; i--)
                TryEnqueueBossEvent(state.PendingBossEvents[i]);
            for (int i = state.PendingWeaponEvents.Count - 1; i >= 0; i--)
                TryEnqueueWeaponProgressionEvent(state.PendingWeaponEvents[i]);
            RetryPendingWeaponCombatSummaries();
            RetryPendingCombatSourceSummaries();
            return true;
        }

        /// <summary>
        /// For fresh runs game_start must be enqueued first, then the lifecycle events strictly in
        /// queue order; the first failure stops the flush so nothing later goes out of order.
        /// </summary>
        private static bool TryEnqueueRunLifecyclePrefix()
        {
            if (state == null)
                return false;

            if (state.AnalyticsStateOrigin == "fresh" && !state.StartEnqueued)
            {
                TryEnqueueStart();
                if (!state.StartEnqueued)
                    return false;
            }

            // Each success removes the head, so the loop ends when the list is empty or a send
            // fails.
            while (state.PendingLifecycleEvents.Count > 0)
            {
                if (!TryEnqueueLifecycleEvent(state.PendingLifecycleEvents[0]))
                    return false;
            }
            return true;
        }

        /// <summary>
        /// Only game_suspend and game_resume are recognised; any other name returns false without
        /// removing the event.
        /// </summary>
        private static bool TryEnqueueLifecycleEvent(POBPendingRunLifecycleEvent pending)
        {
            if (state == null || pending == null)
                return false;

            var properties = BuildCommonProperties(pending.ElapsedRunSeconds, pending.RoomIndex);
            if (pending.EventName == "game_suspend")
            {
                properties["suspend_reason"] = pending.ReasonOrSource;
            }
            else if (pending.EventName == "game_resume")
            {
                properties["resume_source"] = pending.ReasonOrSource;
                properties["checkpoint_room_index"] = pending.CheckpointRoomIndex;
                AddWeaponProperties(properties, "resume_primary", pending.ResumePrimaryWeapon);
            }
            else
            {
                return false;
            }

            properties["checkpoint_id"] = pending.CheckpointId ?? string.Empty;
            properties["checkpoint_commit_sequence"] = pending.CheckpointCommitSequence;
            // Lifecycle events carry the durable flag and the id and time fixed when they were
            // queued, so a retry repeats the same identity.
            bool enqueued = POBAnalytics.TryLogEvent(pending.EventName, properties,
                new POBAnalyticsEventOptions(pending.EventId, pending.OccurredAtUnixMs, true));
            if (enqueued)
                state.PendingLifecycleEvents.Remove(pending);
            else
                UnityEngine.Debug.LogWarning($"[AnalyticsV2] Durable {pending.EventName} enqueue failed for run '{state.RunId}'.");
            return enqueued;
        }

        /// <summary>
        /// Removed only after a successful enqueue; a failure keeps the event for the next flush
        /// without logging.
        /// </summary>
        private static void TryEnqueueBossEvent(POBPendingBossEncounterEvent pending)
        {
            if (state == null || pending == null)
                return;

            var properties = BuildCommonProperties(pending.ElapsedRunSeconds, pending.RoomIndex);
            properties["boss_id"] = pending.BossId;
            properties["boss_count"] = pending.BossCount;
            properties["encounter_index"] = pending.EncounterIndex;
            properties["result"] = pending.Result;
            properties["duration_seconds"] = pending.DurationSeconds;
            properties["player_damage_taken"] = pending.PlayerDamageTaken;
            properties["max_phase_reached"] = pending.MaxPhaseReached;
            AddWeaponProperties(properties, "primary_weapon", pending.PrimaryWeapon);
            properties["charge_started_count"] = pending.ChargeStartedCount;
            properties["charge_released_count"] = pending.ChargeReleasedCount;
            properties["charge_cancelled_count"] = pending.ChargeCancelledCount;
            properties["charge_interrupted_count"] = pending.ChargeInterruptedCount;
            properties["damage_taken_while_charging"] = pending.DamageTakenWhileCharging;

            if (POBAnalytics.TryLogEvent("boss_encounter_end", properties,
                    new POBAnalyticsEventOptions(pending.EventId, pending.OccurredAtUnixMs, false)))
            {
                state.PendingBossEvents.Remove(pending);
            }
        }

        /// <summary>
        /// Same pattern as boss events; whether the durable flag is set depends on
        /// ShouldDurablyEnqueueWeaponProgression.
        /// </summary>
        private static void TryEnqueueWeaponProgressionEvent(POBPendingWeaponProgressionEvent pending)
        {
            if (state == null || pending == null)
                return;

            var properties = BuildCommonProperties(pending.ElapsedRunSeconds, pending.RoomIndex);
            properties["weapon_slot"] = pending.WeaponSlot;
            properties["change_kind"] = pending.ChangeKind;
            AddProgressionWeaponProperties(properties, "before", pending.Before);
            AddProgressionWeaponProperties(properties, "after", pending.After);
            properties["max_enhancement"] = pending.After?.MaxEnhancement ?? 0;
            properties["reached_enhancement_cap"] = pending.ReachedEnhancementCap;

            if (POBAnalytics.TryLogEvent(
                    "weapon_progression",
                    properties,
                    new POBAnalyticsEventOptions(
                        pending.EventId,
                        pending.OccurredAtUnixMs,
                        ShouldDurablyEnqueueWeaponProgression(pending))))
            {
                state.PendingWeaponEvents.Remove(pending);
            }
        }

        /// <summary>
        /// Copies each weapon summary that dealt damage or started a charge into a pending
        /// weapon_combat_summary; the persisted flag limits this to once per run, even across End
        /// retries and reloads.
        /// </summary>
        private static void PrepareWeaponCombatSummaries()
        {
            if (state == null || state.WeaponCombatSummariesPrepared)
                return;

            state.WeaponCombatSummariesPrepared = true;
            foreach (var summary in state.WeaponSummaries.Values)
            {
                if (!(summary.DamageDealt > 0f || summary.ChargeStartedCount > 0))
                    continue;
                // The clone freezes the numbers at end time, so later changes to the live summary
                // cannot alter the queued event.
                state.PendingWeaponCombatSummaries.Add(new POBPendingWeaponCombatSummaryEvent
                {
                    EventId = CreateGuidEventId(),
                    OccurredAtUnixMs = UtcNowUnixMs(),
                    ElapsedRunSeconds = GetElapsedRunSeconds(),
                    RoomIndex = state.RoomIndex,
                    Summary = CloneWeaponCombatSummary(summary)
                });
            }
        }

        /// <summary>
        /// Walks backward so RemoveAt keeps the remaining indexes valid; entries without a summary
        /// are skipped and left in place.
        /// </summary>
        private static void RetryPendingWeaponCombatSummaries()
        {
            if (state?.PendingWeaponCombatSummaries == null)
                return;

            for (int i = state.PendingWeaponCombatSummaries.Count - 1; i >= 0; i--)
            {
                var pending = state.PendingWeaponCombatSummaries[i];
                var summary = pending?.Summary;
                if (summary == null)
                    continue;

                var properties = BuildCommonProperties(pending.ElapsedRunSeconds, pending.RoomIndex);
                properties["weapon_slot"] = summary.WeaponSlot;
                properties["weapon_id"] = summary.WeaponId;
                properties["weapon_series"] = summary.WeaponSeries;
                properties["equipped_seconds"] = summary.EquippedSeconds;
                properties["damage_dealt"] = summary.DamageDealt;
                properties["max_single_damage"] = summary.MaxSingleDamage;
                properties["charge_started_count"] = summary.ChargeStartedCount;
                properties["charge_released_count"] = summary.ChargeReleasedCount;
                properties["charge_cancelled_count"] = summary.ChargeCancelledCount;
                properties["charge_interrupted_count"] = summary.ChargeInterruptedCount;
                properties["damage_taken_while_charging"] = summary.DamageTakenWhileCharging;

                if (POBAnalytics.TryLogEvent(
                        "weapon_combat_summary",
                        properties,
                        new POBAnalyticsEventOptions(pending.EventId, pending.OccurredAtUnixMs, false)))
                {
                    state.PendingWeaponCombatSummaries.RemoveAt(i);
                }
                else
                {
                    UnityEngine.Debug.LogWarning(
                        $"[AnalyticsV2] weapon_combat_summary enqueue failed for '{summary.WeaponId}'.");
                }
            }
        }

        /// <summary>
        /// A field-by-field copy; the pending event must not share its summary object with the live
        /// state.
        /// </summary>
        private static POBWeaponCombatSummaryData CloneWeaponCombatSummary(
            POBWeaponCombatSummaryData source)
        {
            return new POBWeaponCombatSummaryData
            {
                Key = source.Key,
                WeaponSlot = source.WeaponSlot,
                WeaponId = source.WeaponId,
                WeaponSeries = source.WeaponSeries,
                EquippedSeconds = source.EquippedSeconds,
                DamageDealt = source.DamageDealt,
                MaxSingleDamage = source.MaxSingleDamage,
                ChargeStartedCount = source.ChargeStartedCount,
                ChargeReleasedCount = source.ChargeReleasedCount,
                ChargeCancelledCount = source.ChargeCancelledCount,
                ChargeInterruptedCount = source.ChargeInterruptedCount,
                DamageTakenWhileCharging = source.DamageTakenWhileCharging
            };
        }

        /// <summary>
        /// Queues one combat_source_summary per source with any observation, in ordinal SourceId
        /// order, all sharing one elapsed time and one timestamp.
        /// </summary>
        private static void PrepareCombatSourceSummaries()
        {
            if (state == null || state.CombatSourceSummariesPrepared)
                return;

            state.CombatSourceSummariesPrepared = true;
            float elapsed = GetElapsedRunSeconds();
            long occurredAtUnixMs = UtcNowUnixMs();
            var sources = state.CombatSources.Values
                .Where(HasCombatSourceObservation)
                .OrderBy(item => item.SourceId, StringComparer.Ordinal);
            foreach (var source in sources)
            {
                // The id hashes the run id and the source id, so one source in one run always gets
                // the same event id.
                state.PendingCombatSourceSummaries.Add(new POBPendingCombatSourceSummaryEvent
                {
                    EventId = CreateSha256EventId(
                        $"POB\0v2\0combat_source_summary\0{state.RunId}\0{source.SourceId}"),
                    OccurredAtUnixMs = occurredAtUnixMs,
                    ElapsedRunSeconds = elapsed,
                    RoomIndex = state.RoomIndex,
                    Summary = CloneCombatSourceSummary(source)
                });
            }
        }

        /// <summary>
        /// Same backward walk and removal as the weapon summaries; each failure is logged with its
        /// source id.
        /// </summary>
        private static void RetryPendingCombatSourceSummaries()
        {
            if (state?.PendingCombatSourceSummaries == null)
                return;

            for (int i = state.PendingCombatSourceSummaries.Count - 1; i >= 0; i--)
            {
                var pending = state.PendingCombatSourceSummaries[i];
                var summary = pending?.Summary;
                if (summary == null)
                    continue;

                var properties = BuildCommonProperties(pending.ElapsedRunSeconds, pending.RoomIndex);
                properties["source_id"] = summary.SourceId;
                properties["source_kind"] = summary.SourceKind;
                properties["spawn_count"] = summary.SpawnCount;
                properties["spawn_observed"] = summary.SpawnCount > 0;
                properties["spawn_tracking_scope"] = "known_gameplay_hostile_spawn_paths_v1";
                properties["player_side_kill_count"] = summary.PlayerSideKillCount;
                properties["hit_count"] = summary.HitCount;
                properties["damage_taken"] = summary.DamageTaken;
                properties["max_single_damage_taken"] = summary.MaxSingleDamageTaken;
                properties["caused_player_death"] = summary.CausedPlayerDeath;

                if (POBAnalytics.TryLogEvent(
                        "combat_source_summary",
                        properties,
                        new POBAnalyticsEventOptions(pending.EventId, pending.OccurredAtUnixMs, false)))
                {
                    state.PendingCombatSourceSummaries.RemoveAt(i);
                }
                else
                {
                    UnityEngine.Debug.LogWarning(
                        $"[AnalyticsV2] combat_source_summary enqueue failed for '{summary.SourceId}'.");
                }
            }
        }

        /// <summary>
        /// A source counts as observed if any counter is positive or it caused the player's death;
        /// entries with only zeros get no summary event.
        /// </summary>
        private static bool HasCombatSourceObservation(POBCombatSourceAnalyticsData summary)
        {
            return summary != null
                && (summary.SpawnCount > 0
                    || summary.PlayerSideKillCount > 0
                    || summary.HitCount > 0
                    || summary.DamageTaken > 0f
                    || summary.CausedPlayerDeath);
        }

        private static POBCombatSourceAnalyticsData CloneCombatSourceSummary(
            POBCombatSourceAnalyticsData source)
        {
            return new POBCombatSourceAnalyticsData
            {
                SourceId = source.SourceId,
                SourceKind = source.SourceKind,
                SpawnCount = source.SpawnCount,
                PlayerSideKillCount = source.PlayerSideKillCount,
                HitCount = source.HitCount,
                DamageTaken = source.DamageTaken,
                MaxSingleDamageTaken = source.MaxSingleDamageTaken,
                CausedPlayerDeath = source.CausedPlayerDeath
            };
        }

        /// <summary>
        /// Rebuilds weapon damage from scratch: every summary is zeroed, then each counter source
        /// stat whose id maps to exactly one summary is added. Zeroing first means a second call
        /// gives the same totals instead of doubling them.
        /// </summary>
        private static float ApplyFinalWeaponDamage(DamageCounter.DamageCounterData damageData)
        {
            if (state == null || damageData == null)
                return 0f;

            foreach (var summary in state.WeaponSummaries.Values)
            {
                summary.DamageDealt = 0f;
                summary.MaxSingleDamage = 0f;
            }

            float mappedDamage = 0f;
            var sourceStats = damageData.sourceStats;
            if (sourceStats != null)
            {
                foreach (var sourceStat in sourceStats.Values)
                {
                    string sourceId = sourceStat?.ID ?? string.Empty;
                    // Ambiguous ids, ids never registered and ids whose summary no longer exists
                    // all stay unmapped.
                    if (!string.IsNullOrEmpty(sourceId)
                        && !state.AmbiguousWeaponSourceIds.Contains(sourceId)
                        && state.SourceToWeaponSummary.TryGetValue(sourceId, out string summaryKey)
                        && state.WeaponSummaries.TryGetValue(summaryKey, out var summary))
                    {
                        summary.DamageDealt += sourceStat.TotalDamage;
                        summary.MaxSingleDamage = Math.Max(
                            summary.MaxSingleDamage,
                            sourceStat.MaxSingleDamage
                        );
                        mappedDamage += sourceStat.TotalDamage;
                    }
                }
            }

            // Example: a total of 1000 with mapped stats of 600 and 150 gives 250 unmapped; the
            // clamp keeps the result at 0 when mapped stats exceed the total.
            return Math.Max(0f, damageData.totalDamage - mappedDamage);
        }

        /// <summary>
        /// Resets the baseline of every weapon type from the player's current inventory, using an
        /// empty snapshot when there is no player or a type has no status.
        /// </summary>
        private static void InitializeWeaponBaselines(float elapsed)
        {
            if (state == null)
                return;

            var currentStatus = PersistentSingleton<Player>.Instance
                ?.Inventory
                ?.WeaponInventory
                ?.CurrentStatus;
            // ToWeaponSlot maps Primary to "primary" and every other enum value to "secondary".
            foreach (WeaponType type in Enum.GetValues(typeof(WeaponType)))
            {
                WeaponStatus status = null;
                currentStatus?.TryGetValue(type, out status);
                SetWeaponBaseline(
                    ToWeaponSlot(type),
                    CaptureWeapon(status),
                    status,
                    elapsed
                );
            }
        }

        /// <summary>
        /// Makes the snapshot the slot's new reference point, starts its equipped-time clock at the
        /// given elapsed time, and maps the status's source ids to the summary for this slot and
        /// weapon.
        /// </summary>
        private static void SetWeaponBaseline(
            string slot,
            POBWeaponAnalyticsSnapshot snapshot,
            WeaponStatus status,
            float elapsed)
        {
            if (state == null)
                return;
            snapshot ??= new POBWeaponAnalyticsSnapshot();
            var summary = EnsureWeaponSummary(slot, snapshot);
            state.WeaponBaselines[slot] = new POBWeaponSlotBaseline
            {
                WeaponSlot = slot,
                Snapshot = snapshot.Clone(),
                SummaryKey = summary.Key,
                EquippedSinceElapsedSeconds = elapsed
            };
            RegisterWeaponSources(status, summary.Key);
        }

        /// <summary>
        /// Summaries are keyed by slot and weapon id, so the same weapon moved to the other slot
        /// gets a separate summary. A new summary takes id and series from the snapshot, and an
        /// existing one keeps its first values.
        /// </summary>
        private static POBWeaponCombatSummaryData EnsureWeaponSummary(
            string slot,
            POBWeaponAnalyticsSnapshot snapshot)
        {
            string key = BuildWeaponSummaryKey(slot, snapshot?.WeaponId);
            if (!state.WeaponSummaries.TryGetValue(key, out var summary))
            {
                summary = new POBWeaponCombatSummaryData
                {
                    Key = key,
                    WeaponSlot = slot,
                    WeaponId = snapshot?.WeaponId ?? string.Empty,
                    WeaponSeries = snapshot?.WeaponSeries ?? string.Empty
                };
                state.WeaponSummaries[key] = summary;
            }
            return summary;
        }

        /// <summary>
        /// Registers the weapon's own id plus the ids of its non-null forges, random affixes and
        /// extra abilities, so damage the counter logs under any of those ids can be credited to
        /// this weapon.
        /// </summary>
        private static void RegisterWeaponSources(WeaponStatus status, string summaryKey)
        {
            if (state == null || status?.WeaponData == null || string.IsNullOrEmpty(summaryKey))
                return;

            RegisterWeaponSource(status.WeaponData.ID, summaryKey);
            if (status.AppliedForges != null)
            {
                foreach (var forge in status.AppliedForges)
                {
                    if (forge != null)
                        RegisterWeaponSource(forge.ID, summaryKey);
                }
            }
            if (status.RuntimeRandomAffixes != null)
            {
                foreach (var affix in status.RuntimeRandomAffixes)
                {
                    if (affix?.Data != null)
                        RegisterWeaponSource(affix.Data.ID, summaryKey);
                }
            }
            if (status.ExtraAbilities != null)
            {
                foreach (var ability in status.ExtraAbilities)
                {
                    if (ability != null)
                        RegisterWeaponSource(ability.ID, summaryKey);
                }
            }
        }

        /// <summary>
        /// An id mapped to two different summaries becomes ambiguous for the rest of the run and
        /// leaves the mapping. Example: a forge id registered under one primary weapon and then
        /// under a secondary weapon is credited to neither.
        /// </summary>
        private static void RegisterWeaponSource(string sourceId, string summaryKey)
        {
            if (string.IsNullOrEmpty(sourceId) || state.AmbiguousWeaponSourceIds.Contains(sourceId))
                return;

            if (state.SourceToWeaponSummary.TryGetValue(sourceId, out var existingSummaryKey)
                && !string.Equals(existingSummaryKey, summaryKey, StringComparison.Ordinal))
            {
                state.SourceToWeaponSummary.Remove(sourceId);
                state.AmbiguousWeaponSourceIds.Add(sourceId);
                return;
            }

            state.SourceToWeaponSummary[sourceId] = summaryKey;
        }

        private static void SettleEquippedTime(float elapsed)
        {
            if (state == null)
                return;
            foreach (string slot in state.WeaponBaselines.Keys.ToArray())
                SettleWeaponSlot(slot, elapsed);
        }

        /// <summary>
        /// Adds the time since the clock last started, never negative, then restarts the clock.
        /// Example: started at 120 s and settled at 180 s adds 60 and restarts at 180, so a second
        /// settle at 180 adds nothing.
        /// </summary>
        private static void SettleWeaponSlot(string slot, float elapsed)
        {
            if (state == null || !state.WeaponBaselines.TryGetValue(slot, out var baseline))
                return;
            if (state.WeaponSummaries.TryGetValue(baseline.SummaryKey, out var summary))
                summary.EquippedSeconds += Math.Max(0f, elapsed - baseline.EquippedSinceElapsedSeconds);
            baseline.EquippedSinceElapsedSeconds = elapsed;
        }

        /// <summary>
        /// A missing summary is ignored; the caller has already updated the run-wide charge
        /// counters.
        /// </summary>
        private static void IncrementSummaryCharge(string summaryKey, bool released = false, bool cancelled = false, bool interrupted = false)
        {
            if (state == null || !state.WeaponSummaries.TryGetValue(summaryKey, out var summary))
                return;
            if (released) summary.ChargeReleasedCount++;
            if (cancelled) summary.ChargeCancelledCount++;
            if (interrupted) summary.ChargeInterruptedCount++;
        }

        /// <summary>
        /// Callers check that state and an open window exist before calling; afterwards no window
        /// is open and no weapon owns it.
        /// </summary>
        private static void CloseChargeWindow()
        {
            state.Charge.Active = false;
            state.Charge.HasChargeLayer = false;
            state.Charge.WeaponSummaryKey = string.Empty;
        }

        /// <summary>
        /// Reads the player's current status for the weapon type; with no player, inventory or
        /// status, the result is an empty snapshot.
        /// </summary>
        private static POBWeaponAnalyticsSnapshot CaptureWeapon(WeaponType weaponType)
        {
            var player = PersistentSingleton<Player>.Instance;
            WeaponStatus status = null;
            player?.Inventory?.WeaponInventory?.CurrentStatus.TryGetValue(weaponType, out status);
            return CaptureWeapon(status);
        }

        private static POBWeaponAnalyticsSnapshot CaptureWeapon(WeaponStatus status)
        {
            if (status?.WeaponData == null)
                return new POBWeaponAnalyticsSnapshot();

            // The cap comes from the weapon config by rarity, or 0 without a config; a cap of 0
            // turns off the enhancement-cap check in RecordWeaponStatusCommitted.
            int maxEnhancement = ConfigInitSingleton<WeaponConfig>.Current != null
                ? ConfigInitSingleton<WeaponConfig>.Current.GetMaxEnhancementLevel(status.WeaponData.Rarity)
                : 0;
            // Forge and affix counts skip null entries, matching what RegisterWeaponSources
            // registers.
            return new POBWeaponAnalyticsSnapshot
            {
                WeaponId = status.WeaponData.ID ?? string.Empty,
                WeaponSeries = ToStableSnakeCase(status.WeaponData.WeaponSeries.ToString()),
                Enhancement = status.EnhancementLevel,
                MaxEnhancement = maxEnhancement,
                ForgeCount = status.AppliedForges?.Count(forge => forge != null) ?? 0,
                AffixCount = status.RuntimeRandomAffixes?.Count(affix => affix?.Data != null) ?? 0
            };
        }

        private static Dictionary<string, object> BuildCommonProperties(float elapsed, int roomIndex)
        {
            var properties = new Dictionary<string, object>();
            AddCommonProperties(properties, elapsed, roomIndex);
            return properties;
        }

        /// <summary>
        /// Adds the fields every event shares, taken from the live state; the elapsed time and room
        /// index are clamped to 0, and the mod fields are read from WorkshopSessionIntegrity at
        /// send time.
        /// </summary>
        private static void AddCommonProperties(Dictionary<string, object> properties, float elapsed, int roomIndex)
        {
            properties["schema_version"] = SchemaVersion;
            properties["run_id"] = state.RunId ?? string.Empty;
            properties["run_mode"] = state.RunMode ?? "unknown";
            properties["difficulty_type"] = state.DifficultyType ?? "unknown";
            properties["difficulty_amount"] = state.DifficultyAmount;
            properties["elapsed_run_seconds"] = Math.Max(0f, elapsed);
            properties["room_index"] = Math.Max(0, roomIndex);
            properties["analytics_state_origin"] = state.AnalyticsStateOrigin ?? "legacy_resume";
            properties["start_snapshot_quality"] = state.StartSnapshotQuality ?? "unknown";
            properties["has_game_start"] = state.HasGameStart;
            properties["is_debug_run"] = state.IsDebugRun;
            properties["is_editor"] = state.IsDebugRun;
            properties["is_modded"] = WorkshopSessionIntegrity.IsModded;
            properties["active_mod_count"] = WorkshopSessionIntegrity.ActiveModCount;
            properties["active_mod_set_fingerprint"] = WorkshopSessionIntegrity.ActiveModSetFingerprint;
            // The extraction tier fields are added only for extraction runs.
            if (state.RunMode == "extraction")
            {
                properties["extraction_corpse_loss_tier"] =
                    state.ExtractionCorpseLossTier;
                properties["extraction_enemy_damage_tier"] =
                    state.ExtractionEnemyDamageTier;
                properties["extraction_rare_loot_disabled"] =
                    state.ExtractionRareLootDisabled;
            }
        }

        private static void AddWeaponProperties(Dictionary<string, object> properties, string prefix, POBWeaponAnalyticsSnapshot weapon)
        {
            properties[prefix + "_weapon_id"] = weapon?.WeaponId ?? string.Empty;
            properties[prefix + "_weapon_series"] = weapon?.WeaponSeries ?? string.Empty;
        }

        /// <summary>
        /// Start, end, resume and boss events carry only id and series; progression events also
        /// carry the enhancement, forge and affix counts.
        /// </summary>
        private static void AddProgressionWeaponProperties(Dictionary<string, object> properties, string prefix, POBWeaponAnalyticsSnapshot weapon)
        {
            properties[prefix + "_weapon_id"] = weapon?.WeaponId ?? string.Empty;
            properties[prefix + "_weapon_series"] = weapon?.WeaponSeries ?? string.Empty;
            properties[prefix + "_enhancement"] = weapon?.Enhancement ?? 0;
            properties[prefix + "_forge_count"] = weapon?.ForgeCount ?? 0;
            properties[prefix + "_affix_count"] = weapon?.AffixCount ?? 0;
        }

        private static void AddPlayerProgressProperties(
            Dictionary<string, object> properties,
            POBPlayerProgressAnalyticsSnapshot snapshot)
        {
            snapshot ??= new POBPlayerProgressAnalyticsSnapshot();
            properties["save_slot_index"] = snapshot.SaveSlotIndex;
            properties["lifetime_snapshot_available"] = snapshot.IsAvailable;
            properties["lifetime_total_kills"] = snapshot.TotalKills;
            properties["lifetime_death_count"] = snapshot.DeathTimes;
            properties["lifetime_finish_count"] = snapshot.FinishTimes;
            properties["lifetime_play_seconds"] = snapshot.TotalPlaySeconds;
            properties["lifetime_highest_room_progress"] = snapshot.HighestTotalRoomProgress;
            properties["lifetime_highest_level_type"] =
                snapshot.HighestLevelType ?? string.Empty;
            properties["lifetime_entity_kill_entity_count"] =
                snapshot.EntityKillEntityCount;
            properties["lifetime_entity_kills_truncated"] =
                snapshot.EntityKillsTruncated;
            // A copy keeps the event property unaffected by later changes to the snapshot.
            properties["lifetime_entity_kills"] = snapshot.EntityKills != null
                ? new Dictionary<string, int>(snapshot.EntityKills)
                : new Dictionary<string, int>();
        }

        /// <summary>
        /// Keeps only finite positive amounts, keyed by the snake-case enum name; null input gives
        /// an empty map.
        /// </summary>
        internal static Dictionary<string, float> BuildDamageTypeMap(
            IReadOnlyDictionary<DamageType, float> values)
        {
            var output = new Dictionary<string, float>();
            if (values == null)
                return output;
            foreach (var pair in values)
            {
                if (!float.IsNaN(pair.Value) && !float.IsInfinity(pair.Value) && pair.Value > 0f)
                    output[ToStableSnakeCase(pair.Key.ToString())] = pair.Value;
            }
            return output;
        }

        /// <summary>
        /// Keeps only positive counts, keyed by the snake-case enum name.
        /// </summary>
        internal static Dictionary<string, int> BuildResourceMap(
            IReadOnlyDictionary<ResourceType, int> values)
        {
            var output = new Dictionary<string, int>();
            if (values == null)
                return output;
            foreach (var pair in values)
            {
                if (pair.Value > 0)
                    output[ToStableSnakeCase(pair.Key.ToString())] = pair.Value;
            }
            return output;
        }

        /// <summary>
        /// Example: a p99 of 25 ms gives fps_1pct_low 40; with no samples, all three rate fields
        /// are 0.
        /// </summary>
        private static void AddFrameTimeProperties(Dictionary<string, object> properties)
        {
            var frameTime = state.FrameTime ?? new POBFrameTimeAnalyticsState();
            float p95 = CalculateFrameTimePercentile(frameTime, 0.95f);
            float p99 = CalculateFrameTimePercentile(frameTime, 0.99f);
            properties["frame_time_p95_ms"] = p95;
            properties["frame_time_p99_ms"] = p99;
            properties["fps_1pct_low"] = p99 > 0f ? 1000f / p99 : 0f;
            properties["long_frame_50ms_count"] = frameTime.LongFrame50MsCount;
            properties["hitch_count_100ms"] = frameTime.Hitch100MsCount;
            properties["frame_time_over_200ms_count"] = frameTime.Over200MsCount;
            properties["sampled_frame_count"] = frameTime.SampledFrameCount;
        }

        /// <summary>
        /// Returns the first bucket at which the running sample count reaches ceil(count ×
        /// percentile), at least 1. Example: 1000 samples at 0.95 give a target of 950; if bins 1
        /// to 16 hold 900 and bin 17 holds 60, the result is 17 ms.
        /// </summary>
        private static float CalculateFrameTimePercentile(POBFrameTimeAnalyticsState frameTime, float percentile)
        {
            if (frameTime?.Histogram == null || frameTime.SampledFrameCount <= 0)
                return 0f;

            int target = Math.Max(
                1,
                (int)Math.Ceiling(frameTime.SampledFrameCount * percentile));
            int cumulative = 0;
            int lastIndex = Math.Min(FrameTimeHistogramMaxMs, frameTime.Histogram.Length - 1);
            for (int ms = 0; ms <= lastIndex; ms++)
            {
                // Negative bins from edited saves count as zero.
                cumulative += Math.Max(0, frameTime.Histogram[ms]);
                if (cumulative >= target)
                    return ms;
            }
            // Reached only when the bins add up to less than the target; the last bucket is then
            // returned.
            return lastIndex;
        }

        private static void AddDeathProperties(Dictionary<string, object> properties)
        {
            // A missing death snapshot yields zeros, and an empty killer is reported as "unknown".
            var death = state.Death ?? new POBDeathAnalyticsSnapshot();
            properties["killer_id"] = string.IsNullOrEmpty(death.KillerId) ? "unknown" : death.KillerId;
            properties["lethal_hit_damage"] = death.LethalHitDamage;
            properties["hp_before_lethal_hit"] = death.HpBeforeLethalHit;
            properties["max_hp_at_death"] = death.MaxHpAtDeath;
            properties["death_room_id"] = death.DeathRoomId ?? string.Empty;
            properties["active_boss_id"] = death.ActiveBossId ?? string.Empty;
        }

        private static void SaveCheckpoint()
        {
            // An Idle state is never written; no checkpoint entry is made for it.
            if (state == null || state.LifecycleState == POBRunAnalyticsLifecycleState.Idle)
                return;

            // Stores the elapsed time so that after a reload GetElapsedRunSeconds continues from
            // here even if the game timer restarts lower.
            state.LastElapsedRunSeconds = GetElapsedRunSeconds();
            // Flushes before writing, so events already enqueued are not saved as pending.
            RetryPendingEvents();
            SaveUtilities.AddRunKey(SaveKey, state);
        }

        private static void LoadCheckpoint()
        {
            // The loaded state is held apart, not made live; ResumeRun may adopt it, and
            // TryResolveRunId may read its run id.
            loadedState = SaveUtilities.LoadRunKey<POBRunAnalyticsSaveData>(SaveKey, null);
            if (loadedState == null)
                return;

            // A state from another schema version, or without a run id, is discarded.
            if (loadedState.StateSchemaVersion != SchemaVersion || string.IsNullOrEmpty(loadedState.RunId))
            {
                UnityEngine.Debug.LogWarning("[AnalyticsV2] Ignored invalid run analytics checkpoint.");
                loadedState = null;
                return;
            }

            NormalizeState(loadedState);
        }

        private static void HandleApplicationQuitting()
        {
            // Quitting suspends only an Active run; in any other state Suspend returns false.
            Suspend("application_quit");
        }

        private static void GetCheckpoint(out string checkpointId, out long commitSequence)
        {
            // Without a scene manager instance, the checkpoint is an empty id with sequence 0.
            checkpointId = string.Empty;
            commitSequence = 0;
            if (PersistentSingleton<POBSceneManager>.Instance != null)
                PersistentSingleton<POBSceneManager>.Instance.GetAnalyticsCheckpoint(out checkpointId, out commitSequence);

            if (state?.RunMode == "extraction" && string.IsNullOrEmpty(checkpointId))
                checkpointId = state.RunId;
        }

        /// <summary>
        /// Looks for an id in order: the entry context, then the scene manager for Basic, Endless
        /// and weekly challenge, then, when allowed, the loaded state and the live state. A new
        /// GUID is made only when allowed and the mode is Tutorial, Training or Tower; otherwise an
        /// error is logged and the run goes untracked.
        /// </summary>
        private static bool TryResolveRunId(POBRunEntryAnalyticsContext context, bool allowFallback, bool allowStateFallback, out string runId)
        {
            runId = context?.RunId;
            GameRunMode mode = POBSceneManager.CurrentRunMode;
            if (string.IsNullOrEmpty(runId) && (mode == GameRunMode.Basic || mode == GameRunMode.Endless || mode == GameRunMode.WeeklyChallenge))
                runId = PersistentSingleton<POBSceneManager>.Instance?.GetAnalyticsRunId();
            if (string.IsNullOrEmpty(runId) && allowStateFallback)
                runId = loadedState?.RunId;
            if (string.IsNullOrEmpty(runId) && allowStateFallback)
                runId = state?.RunId;

            if (!string.IsNullOrEmpty(runId))
                return true;

            if (allowFallback && (mode == GameRunMode.Tutorial || mode == GameRunMode.Training || mode == GameRunMode.Tower))
            {
                // The "N" format gives 32 hex digits without hyphens.
                runId = Guid.NewGuid().ToString("N");
                return true;
            }

            UnityEngine.Debug.LogError($"[AnalyticsV2] Stable run_id is missing for recoverable mode '{mode}'. Run tracking was not started.");
            return false;
        }

        /// <summary>
        /// The context seed wins; otherwise the scene manager's seed, or an empty string without an
        /// instance.
        /// </summary>
        private static string ResolveSeed(POBRunEntryAnalyticsContext context)
        {
            if (!string.IsNullOrEmpty(context?.Seed))
                return context.Seed;
            return PersistentSingleton<POBSceneManager>.Instance?.GetAnalyticsSeed() ?? string.Empty;
        }

        /// <summary>
        /// The context value wins; otherwise a default chosen by run mode.
        /// </summary>
        private static string ResolveResumeSource(POBRunEntryAnalyticsContext context)
        {
            if (!string.IsNullOrEmpty(context?.ResumeSource))
                return context.ResumeSource;

            switch (POBSceneManager.CurrentRunMode)
            {
                case GameRunMode.Endless:
                    return "endless_checkpoint";
                case GameRunMode.WeeklyChallenge:
                    return "weekly_checkpoint";
                case GameRunMode.Extraction:
                    return "active_raid";
                case GameRunMode.Basic:
                case GameRunMode.Tower:
                    return "standard_checkpoint";
                default:
                    return "unknown";
            }
        }

        /// <summary>
        /// Stable lower-case names go into events; BuildLegacyGameMode maps them back for the
        /// legacy game_mode field.
        /// </summary>
        internal static string ResolveStableRunMode(GameRunMode mode)
        {
            switch (mode)
            {
                case GameRunMode.Basic: return "normal";
                case GameRunMode.Endless: return "endless";
                case GameRunMode.Tower: return "tower";
                case GameRunMode.Tutorial: return "tutorial";
                case GameRunMode.Training: return "training";
                case GameRunMode.WeeklyChallenge: return "weekly_challenge";
                case GameRunMode.Extraction: return "extraction";
                default: return "unknown";
            }
        }

        internal static string ResolveDifficultyType(DifficultyType difficulty)
        {
            switch (difficulty)
            {
                case DifficultyType.Beginner: return "beginner";
                case DifficultyType.Normal: return "normal";
                case DifficultyType.Hard: return "hard";
                case DifficultyType.PureBlood1: return "pure_blood_1";
                case DifficultyType.PureBlood2: return "pure_blood_2";
                case DifficultyType.PureBlood3: return "pure_blood_3";
                case DifficultyType.PureBlood4: return "pure_blood_4";
                case DifficultyType.PureBlood5: return "pure_blood_5";
                case DifficultyType.PureBlood6: return "pure_blood_6";
                case DifficultyType.Endless: return "endless";
                default: return "unknown";
            }
        }

        /// <summary>
        /// Counts how many of weapon id, enhancement, forge count and affix count differ. An empty
        /// before gives "acquire"; a new id in the same series gives "transform", in another series
        /// "replace"; a new id plus a new enhancement gives "mixed". A series change alone changes
        /// no axis and also gives "mixed".
        /// </summary>
        internal static string ResolveWeaponChangeKind(POBWeaponAnalyticsSnapshot before, POBWeaponAnalyticsSnapshot after)
        {
            before ??= new POBWeaponAnalyticsSnapshot();
            after ??= new POBWeaponAnalyticsSnapshot();
            if (string.IsNullOrEmpty(before.WeaponId))
                return "acquire";
            bool weaponChanged = !string.Equals(before.WeaponId, after.WeaponId, StringComparison.Ordinal);
            bool enhancementChanged = before.Enhancement != after.Enhancement;
            bool forgeChanged = before.ForgeCount != after.ForgeCount;
            bool affixChanged = before.AffixCount != after.AffixCount;
            int changedAxes = (weaponChanged ? 1 : 0) + (enhancementChanged ? 1 : 0)
                + (forgeChanged ? 1 : 0) + (affixChanged ? 1 : 0);
            if (changedAxes > 1)
                return "mixed";
            if (weaponChanged)
            {
                return string.Equals(before.WeaponSeries, after.WeaponSeries, StringComparison.Ordinal)
                    ? "transform"
                    : "replace";
            }
            if (enhancementChanged)
                return "enhance";
            if (forgeChanged)
                return "forge";
            if (affixChanged)
                return "affix";
            return "mixed";
        }

        /// <summary>
        /// Only a true acquire (empty before, non-empty after) gets the durable flag; every other
        /// progression event is sent without it.
        /// </summary>
        internal static bool ShouldDurablyEnqueueWeaponProgression(POBPendingWeaponProgressionEvent pending)
        {
            return pending != null
                && string.Equals(
                    pending.ChangeKind,
                    "acquire",
                    StringComparison.Ordinal)
                && string.IsNullOrEmpty(pending.Before?.WeaponId)
                && !string.IsNullOrEmpty(pending.After?.WeaponId);
        }

        /// <summary>
        /// The same inputs always give the same id; the NUL separators keep ("ab","c") distinct
        /// from ("a","bc").
        /// </summary>
        internal static string CreateDeterministicRunEventId(string eventName, string runId)
        {
            return CreateSha256EventId($"POB\0v2\0{eventName}\0{runId}");
        }

        internal static string CreateDeterministicQuestEventId(string questAttemptId, string eventName)
        {
            return CreateSha256EventId($"POB\0v2\0quest\0{questAttemptId}\0{eventName}");
        }

        /// <summary>
        /// The hex digits are lowercase, two per byte, so each id is the prefix plus 64 characters.
        /// </summary>
        private static string CreateSha256EventId(string input)
        {
            using (var sha256 = SHA256.Create())
            {
                byte[] hash = sha256.ComputeHash(Encoding.UTF8.GetBytes(input ?? string.Empty));
                var builder = new StringBuilder(EventIdPrefix, EventIdPrefix.Length + hash.Length * 2);
                foreach (var value in hash)
                    builder.Append(value.ToString("x2"));
                return builder.ToString();
            }
        }

        private static string CreateGuidEventId()
        {
            return EventIdPrefix + Guid.NewGuid().ToString("N");
        }

        private static long UtcNowUnixMs()
        {
            return DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        }

        /// <summary>
        /// Takes the larger of the live game timer and the last saved elapsed time. Example: saved
        /// 300 s and a timer at 12 s after a reload give 300 s until the timer passes it.
        /// </summary>
        private static float GetElapsedRunSeconds()
        {
            return Math.Max(MonoSingleton<GameTimer>.Instance != null ? MonoSingleton<GameTimer>.Instance.TotalTimer : 0f, state?.LastElapsedRunSeconds ?? 0f);
        }

        /// <summary>
        /// Idle, Ending and Ended are the states that count as not alive.
        /// </summary>
        private static bool IsRunAlive(POBRunAnalyticsLifecycleState lifecycle)
        {
            return lifecycle == POBRunAnalyticsLifecycleState.Starting
                || lifecycle == POBRunAnalyticsLifecycleState.Active
                || lifecycle == POBRunAnalyticsLifecycleState.Suspending
                || lifecycle == POBRunAnalyticsLifecycleState.Suspended
                || lifecycle == POBRunAnalyticsLifecycleState.Resuming;
        }

        /// <summary>
        /// MaxEnhancement is not compared, so a change of the configured cap alone is not treated
        /// as a progression.
        /// </summary>
        private static bool WeaponSnapshotsEqual(POBWeaponAnalyticsSnapshot left, POBWeaponAnalyticsSnapshot right)
        {
            return string.Equals(left?.WeaponId, right?.WeaponId, StringComparison.Ordinal)
                && string.Equals(left?.WeaponSeries, right?.WeaponSeries, StringComparison.Ordinal)
                && (left?.Enhancement ?? 0) == (right?.Enhancement ?? 0)
                && (left?.ForgeCount ?? 0) == (right?.ForgeCount ?? 0)
                && (left?.AffixCount ?? 0) == (right?.AffixCount ?? 0);
        }

        private static string BuildWeaponSummaryKey(string slot, string weaponId)
        {
            // Example: a null weapon id gives "primary:", the same key as an empty slot.
            return $"{slot}:{weaponId ?? string.Empty}";
        }

        private static string ToWeaponSlot(WeaponType type)
        {
            return type == WeaponType.Primary ? "primary" : "secondary";
        }

        /// <summary>
        /// Unlisted reasons, null included, become "unknown".
        /// </summary>
        private static string NormalizeSuspendReason(string reason)
        {
            switch (reason)
            {
                case "quit_to_menu":
                case "return_to_base_preserve":
                case "application_quit":
                    return reason;
                default:
                    return "unknown";
            }
        }

        /// <summary>
        /// Unlisted results become "left".
        /// </summary>
        private static string NormalizeBossResult(string result)
        {
            switch (result)
            {
                case "killed":
                case "player_died":
                case "left":
                    return result;
                default:
                    return "left";
            }
        }

        /// <summary>
        /// Null, blank or separator-only values take the fallback.
        /// </summary>
        private static string NormalizeExtractionTier(string value, string fallback)
        {
            string normalized = ToStableSnakeCase(value);
            return string.IsNullOrEmpty(normalized)
                ? fallback
                : normalized;
        }

        private static void RecordCombatSourceSpawn(
            string sourceId,
            string sourceKind)
        {
            var summary = EnsureCombatSource(
                sourceId,
                sourceKind);
            summary.SpawnCount++;
        }

        /// <summary>
        /// Counts every enemy and boss already registered in CoreManager as a spawn, across all
        /// scene groups; it runs right after a run becomes Active, so hostiles present before
        /// tracking began are included.
        /// </summary>
        private static void RecordExistingActiveHostiles()
        {
            foreach (var sceneEntities in CoreManager.ActiveEntities.Values)
            {
                RecordExistingActiveHostiles(sceneEntities, EntityType.Enemy);
                RecordExistingActiveHostiles(sceneEntities, EntityType.BossEnemy);
            }
        }

        private static void RecordExistingActiveHostiles(
            IReadOnlyDictionary<EntityType, HashSet<Core>> groups,
            EntityType entityType)
        {
            if (groups == null || !groups.TryGetValue(entityType, out var coreSet))
                return;
            foreach (var core in coreSet)
                RecordHostileSpawned(core, entityType);
        }

        private static void RecordCombatSourceKill(
            string sourceId,
            string sourceKind)
        {
            var summary = EnsureCombatSource(
                sourceId,
                sourceKind);
            summary.PlayerSideKillCount++;
        }

        private static void RecordCombatSourceHit(
            string sourceId,
            string sourceKind,
            float damageTaken)
        {
            // Repeats the finite-positive check, so no caller can add a bad amount to a source.
            if (float.IsNaN(damageTaken) || float.IsInfinity(damageTaken) || damageTaken <= 0f)
                return;

            var summary = EnsureCombatSource(sourceId, sourceKind);
            summary.HitCount++;
            summary.DamageTaken += damageTaken;
            summary.MaxSingleDamageTaken = Math.Max(summary.MaxSingleDamageTaken, damageTaken);
        }

        private static POBCombatSourceAnalyticsData EnsureCombatSource(
            string sourceId,
            string sourceKind)
        {
            state.CombatSources ??=
                new Dictionary<string, POBCombatSourceAnalyticsData>();
            // Blank ids share "unknown", and other ids are trimmed, so " x " and "x" are one
            // source.
            sourceId = string.IsNullOrWhiteSpace(sourceId)
                ? "unknown"
                : sourceId.Trim();
            sourceKind = NormalizeCombatSourceKind(sourceKind);
            // Example: with 63 sources held, a new id is redirected to "other" with kind "unknown"
            // and the overflow counter rises, while ids already held keep accumulating.
            if (!state.CombatSources.TryGetValue(sourceId, out var summary)
                && sourceId != "other"
                && state.CombatSources.Count >= MaxCombatSourceCount - 1)
            {
                state.CombatSourceOverflowObservationCount++;
                sourceId = "other";
                sourceKind = "unknown";
            }
            // An existing source moves only to a higher-ranked kind (boss, then enemy, trap,
            // environment, unknown); a source first seen as unknown and later as enemy becomes
            // enemy and never goes back.
            if (!state.CombatSources.TryGetValue(sourceId, out summary)
                || summary == null)
            {
                summary = new POBCombatSourceAnalyticsData
                {
                    SourceId = sourceId,
                    SourceKind = sourceKind
                };
                state.CombatSources[sourceId] = summary;
            }
            else if (CombatSourceKindRank(sourceKind)
                > CombatSourceKindRank(summary.SourceKind))
            {
                summary.SourceKind = sourceKind;
            }
            return summary;
        }

        private static string ResolveCoreId(Core core)
        {
            // Tries the core's id, then its entity name, then "unknown".
            if (!core)
                return "unknown";
            string id = core.GetId();
            if (string.IsNullOrWhiteSpace(id))
                id = core.EntityData?.EntityName;
            return string.IsNullOrWhiteSpace(id) ? "unknown" : id;
        }

        private static string ResolveCombatSourceKind(Core core, string sourceId)
        {
            // Without a core, a known source id is treated as environment damage, and a missing or
            // "unknown" id stays unknown.
            if (core)
                return ResolveCombatSourceKind(core.EntityType);
            return !string.IsNullOrEmpty(sourceId)
                && sourceId != "unknown"
                    ? "environment"
                    : "unknown";
        }

        private static string ResolveCombatSourceKind(EntityType entityType)
        {
            switch (entityType)
            {
                case EntityType.Enemy:
                    return "enemy";
                case EntityType.BossEnemy:
                    return "boss";
                case EntityType.Trap:
                    return "trap";
                default:
                    return "unknown";
            }
        }

        private static string NormalizeCombatSourceKind(string sourceKind)
        {
            return sourceKind == "enemy"
                || sourceKind == "boss"
                || sourceKind == "trap"
                || sourceKind == "environment"
                    ? sourceKind
                    : "unknown";
        }

        /// <summary>
        /// The ranks drive the one-way kind upgrade in EnsureCombatSource.
        /// </summary>
        private static int CombatSourceKindRank(string sourceKind)
        {
            switch (NormalizeCombatSourceKind(sourceKind))
            {
                case "boss": return 4;
                case "enemy": return 3;
                case "trap": return 2;
                case "environment": return 1;
                default: return 0;
            }
        }

        internal static void RecordGameplayFrameTimeSample(float unscaledDeltaTime)
        {
            if (state == null
                || state.LifecycleState != POBRunAnalyticsLifecycleState.Active
                || float.IsNaN(unscaledDeltaTime)
                || float.IsInfinity(unscaledDeltaTime)
                || unscaledDeltaTime <= 0f)
            {
                return;
            }

            // Repairs the histogram before it is indexed, so a loaded state with a short array
            // cannot be indexed past its end.
            NormalizeFrameTimeState(state);
            float frameTimeMs = unscaledDeltaTime * 1000f;
            // Rounded up to whole milliseconds, at least 1, capped at 200. Example: 16.2 ms goes
            // to bin 17, 0.3 ms to bin 1, and 250 ms to bin 200 while also counting as over 200
            // ms.
            int bucket = Math.Min(
                FrameTimeHistogramMaxMs,
                Math.Max(1, (int)Math.Ceiling(frameTimeMs)));
            state.FrameTime.Histogram[bucket]++;
            state.FrameTime.SampledFrameCount++;

            // > 50 / 100 / 200 ms 分别计入长帧、hitch、异常帧计数。
            if (frameTimeMs > 50f)
                state.FrameTime.LongFrame50MsCount++;
            if (frameTimeMs > 100f)
                state.FrameTime.Hitch100MsCount++;
            if (frameTimeMs > FrameTimeHistogramMaxMs)
                state.FrameTime.Over200MsCount++;
        }

        /// <summary>
        /// Only Result decides this: a loss is reported as "death" whatever its EndReason, and the
        /// raw reason goes into end_detail.
        /// </summary>
        internal static string NormalizeContractEndReason(POBRunTerminationFact fact)
        {
            switch (fact.Result)
            {
                case "win":
                    return "win";
                case "loss":
                    return "death";
                case "abandon":
                    return "abandon";
                default:
                    return "unknown";
            }
        }

        private static string ResolveDamageSourceId(DALROVO.Utilities.Interfaces.DamageData data)
        {
            if (data.SourceCore != null)
            {
                string coreId = data.SourceCore.GetId();
                if (!string.IsNullOrEmpty(coreId))
                    return coreId;
            }

            // The first item of the source info tuple is used; an empty result becomes "unknown".
            string sourceId = StringUtilities.BuildSourceInfo(data.Source).Item1;
            return string.IsNullOrEmpty(sourceId) ? "unknown" : sourceId;
        }

        /// <summary>
        /// Example: pure_blood_3 with amount 2 gives "PureBlood3-2"; an unlisted type gives
        /// "Unknown-" followed by the amount.
        /// </summary>
        private static string BuildLegacyDifficulty()
        {
            string difficultyName;
            switch (state.DifficultyType)
            {
                case "beginner": difficultyName = "Beginner"; break;
                case "normal": difficultyName = "Normal"; break;
                case "hard": difficultyName = "Hard"; break;
                case "pure_blood_1": difficultyName = "PureBlood1"; break;
                case "pure_blood_2": difficultyName = "PureBlood2"; break;
                case "pure_blood_3": difficultyName = "PureBlood3"; break;
                case "pure_blood_4": difficultyName = "PureBlood4"; break;
                case "pure_blood_5": difficultyName = "PureBlood5"; break;
                case "pure_blood_6": difficultyName = "PureBlood6"; break;
                case "endless": difficultyName = "Endless"; break;
                case "extraction": difficultyName = "Extraction"; break;
                default: difficultyName = "Unknown"; break;
            }

            return $"{difficultyName}-{state.DifficultyAmount}";
        }

        /// <summary>
        /// Normal, tutorial, training and unknown run modes all map to "Normal".
        /// </summary>
        private static string BuildLegacyGameMode()
        {
            switch (state.RunMode)
            {
                case "tower": return "Tower";
                case "endless": return "Endless";
                case "weekly_challenge": return "WeeklyChallenge";
                case "extraction": return "Extraction";
                default: return "Normal";
            }
        }

        /// <summary>
        /// Example: "PureBlood1" gives "pure_blood_1". A split comes before an upper-case letter
        /// that follows a lower-case one, and before a digit that follows a non-digit. Hyphens,
        /// spaces and underscores collapse into one underscore, and leading or trailing underscores
        /// are trimmed. Runs of capitals are not split, so "ABCdef" gives "abcdef".
        /// </summary>
        private static string ToStableSnakeCase(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return string.Empty;

            var builder = new StringBuilder(value.Length + 8);
            char previous = '\0';
            string trimmed = value.Trim();
            for (int index = 0; index < trimmed.Length; index++)
            {
                char current = trimmed[index];
                if (current == '-' || current == ' ' || current == '_')
                {
                    if (builder.Length > 0 && builder[builder.Length - 1] != '_')
                        builder.Append('_');
                    previous = current;
                    continue;
                }

                bool boundarySplit = char.IsUpper(current)
                    && builder.Length > 0
                    && char.IsLower(previous);
                bool digitSplit = char.IsDigit(current)
                    && builder.Length > 0
                    && !char.IsDigit(previous)
                    && previous != '_';
                if ((boundarySplit || digitSplit)
                    && builder[builder.Length - 1] != '_')
                {
                    builder.Append('_');
                }

                builder.Append(char.ToLowerInvariant(current));
                previous = current;
            }
            return builder.ToString().Trim('_');
        }

        /// <summary>
        /// 存档槽切换或删除时，若涉及当前槽位则清空内存中的 analytics 状态。
        /// 只做内存失效，不在此处 Load/Save/Suspend。
        /// </summary>
        private static void HandleSlotLifecycleChanged(int slotIndex)
        {
            // Dry-run slot switches leave the state untouched.
            if (SaveUtilities.SlotSwitchDryRun)
                return;
            if (slotIndex != SaveUtilities.CurrentSlotIndex)
                return;

            state = null;
            loadedState = null;
            lastHandledTransitionVersion = 0;
        }

        private static void NormalizeState(POBRunAnalyticsSaveData value)
        {
            // Fills every missing collection and sub-object, so the rest of the tracker can use
            // them without null checks after a load.
            if (value == null)
                return;
            value.StartSnapshot ??= new POBRunStartSnapshot();
            value.PlayerProgressSnapshot ??=
                new POBPlayerProgressAnalyticsSnapshot();
            value.ActiveBossEncounter ??= new POBBossEncounterAnalyticsState();
            value.PendingBossEvents ??= new List<POBPendingBossEncounterEvent>();
            value.WeaponBaselines ??= new Dictionary<string, POBWeaponSlotBaseline>();
            value.WeaponSummaries ??= new Dictionary<string, POBWeaponCombatSummaryData>();
            value.SourceToWeaponSummary ??= new Dictionary<string, string>();
            value.AmbiguousWeaponSourceIds ??= new HashSet<string>();
            value.EnhancementCapReachedLineages ??= new HashSet<string>();
            value.PendingWeaponEvents ??= new List<POBPendingWeaponProgressionEvent>();
            value.PendingWeaponCombatSummaries ??= new List<POBPendingWeaponCombatSummaryEvent>();
            value.CombatSources ??= new Dictionary<string, POBCombatSourceAnalyticsData>();
            value.PendingCombatSourceSummaries ??= new List<POBPendingCombatSourceSummaryEvent>();
            // Points the three map properties of a pending end back at the typed dictionaries kept
            // beside them, so the enqueued game_end carries those maps whatever Properties held
            // after loading.
            if (value.PendingEndEvent != null)
            {
                value.PendingEndEvent.Properties ??= new Dictionary<string, object>();
                value.PendingEndEvent.DamageDealtByType ??= new Dictionary<string, float>();
                value.PendingEndEvent.DamageTakenByType ??= new Dictionary<string, float>();
                value.PendingEndEvent.ResourcesSpent ??= new Dictionary<string, int>();
                value.PendingEndEvent.Properties["damage_dealt_by_type"] =
                    value.PendingEndEvent.DamageDealtByType;
                value.PendingEndEvent.Properties["damage_taken_by_type"] =
                    value.PendingEndEvent.DamageTakenByType;
                value.PendingEndEvent.Properties["resources_spent"] =
                    value.PendingEndEvent.ResourcesSpent;
            }
            value.Charge ??= new POBChargeAnalyticsState();
            NormalizeFrameTimeState(value);
            value.PendingLifecycleEvents ??= new List<POBPendingRunLifecycleEvent>();
            value.Death ??= new POBDeathAnalyticsSnapshot();
        }

        /// <summary>
        /// 修复直方图长度，并保证 hitch 计数不小于直方图中 101ms 及以上的样本数。
        /// </summary>
        private static void NormalizeFrameTimeState(POBRunAnalyticsSaveData value)
        {
            value.FrameTime ??= new POBFrameTimeAnalyticsState();
            // Example: a loaded array of 150 bins is copied into a new array of 201 whose bins 150
            // to 200 start at zero; a longer array is cut to 201.
            if (value.FrameTime.Histogram?.Length != FrameTimeHistogramSize)
            {
                var repaired = new int[FrameTimeHistogramSize];
                if (value.FrameTime.Histogram != null)
                    Array.Copy(
                        value.FrameTime.Histogram,
                        repaired,
                        Math.Min(value.FrameTime.Histogram.Length, repaired.Length));
                value.FrameTime.Histogram = repaired;
            }

            // Bins 101 to 200 hold only frames over 100 ms, since samples are binned by rounding
            // up, so their sum is a lower bound for the hitch count.
            int overflowTail = 0;
            for (int i = 101; i < value.FrameTime.Histogram.Length; i++)
                overflowTail += Math.Max(0, value.FrameTime.Histogram[i]);
            value.FrameTime.Hitch100MsCount = Math.Max(
                value.FrameTime.Hitch100MsCount,
                overflowTail);
        }
    }
}
