/*
 * Tracks one weekly tower challenge attempt in static state: the chosen slot, a weapon snapshot,
 * an attempt id, retry data and a leaderboard attempt. BeginAttemptCoreAsync validates the
 * session, slot, rules, weapon, entities and room, and commits that state only after each await is
 * checked against a version counter and the room transition version. If the run is taken over
 * while rules are applied, it rolls back through RollbackBeginAttemptIfOwned. RetryFromSaveAsync
 * rebuilds restricted weapons from saved retry data and re-enters the same begin path.
 * CompleteCurrentClear ends an attempt, scores it through WeeklyTowerLeaderboardAttempt and starts
 * an upload that callers can await, while InvalidateCurrentAttempt and PrepareReturnToLobby cut an
 * attempt short.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALROVO.CoreSystem;
using DALROVO.Managers;
using DALROVO.POBUtilities;
using DALROVO.Weapons;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// All members are static and share one set of fields, so only one attempt is tracked at a
    /// time; competing begin calls are settled by beginAttemptVersion rather than by locks.
    /// </summary>
    public static class WeeklyTowerChallengeRuntime
    {
        /// <summary>
        /// Id of the attempt in progress. It is set only when a begin commits, and cleared on
        /// clear, rollback or return to lobby; CompleteCurrentClear and CaptureRetry treat an empty
        /// value as no live attempt.
        /// </summary>
        private static string activeAttemptId;
        /// <summary>
        /// First reason the current attempt was invalidated. While it is set, CompleteCurrentClear
        /// refuses the clear, and later invalidations do not overwrite it.
        /// </summary>
        private static string attemptInvalidReason;
        public static WeeklyTowerChallengeSlotSnapshot CurrentSlot { get; private set; }
        public static WeeklyTowerWeaponSnapshot CurrentWeapon { get; private set; }
        public static string LastError { get; private set; }
        /// <summary>
        /// Set by PrepareReturnToLobby and cleared by MarkLobbyEntered, so ShouldReturnToLobby
        /// stays true in the gap after the slot has been dropped.
        /// </summary>
        private static bool returnToLobbyPending;
        /// <summary>
        /// Incremented by each begin and by CancelPendingBeginAttempt; a begin whose captured value
        /// no longer matches has been superseded and stops at its next check.
        /// </summary>
        private static int beginAttemptVersion;
        private static WeeklyTowerLeaderboardAttempt leaderboardAttempt;
        /// <summary>
        /// Preserved task of the latest score upload; it is reset to a completed task so that
        /// awaiting it with no upload returns at once.
        /// </summary>
        private static UniTask leaderboardUpload;
        /// <summary>
        /// Retry data for the attempt, stored only once a begin fully succeeds; CaptureRetry hands
        /// out the result of Copy() rather than the stored object.
        /// </summary>
        private static WeeklyTowerRetryData currentRetry;

        /// <summary>
        /// Returns null outside an active weekly tower attempt, for example after
        /// CompleteCurrentClear has cleared activeAttemptId, so a save taken then holds no retry.
        /// </summary>
        internal static WeeklyTowerRetryData CaptureRetry() =>
            IsWeeklyTowerRun && !string.IsNullOrEmpty(activeAttemptId) ? currentRetry?.Copy() : null;

        /// <summary>
        /// A save counts as tower context when its run mode is WeeklyChallenge or None and it
        /// carries the weekly tower flag or retry data. A WeeklyChallenge save also qualifies when
        /// its room name ordinally matches a floor room of the current weekly config.
        /// </summary>
        internal static bool IsSavedTowerContext(LevelSaveData save) =>
            save != null && (save.saveRunMode == GameRunMode.WeeklyChallenge || save.saveRunMode == GameRunMode.None)
            && (save.saveWeeklyTower || save.weeklyTowerRetry != null || (save.saveRunMode == GameRunMode.WeeklyChallenge
            && ConfigInitSingleton<WeeklyChallengeConfig>.Current is { } weekly
            && weekly.TowerChallenge?.Floors?.Any(floor => floor != null && StringComparer.Ordinal.Equals(floor.RoomId, save.saveRoomName)) == true));
        /// <summary>
        /// Exposes the leaderboard attempt only after TryComplete has succeeded, so callers never
        /// see an attempt without a final score.
        /// </summary>
        internal static WeeklyTowerLeaderboardAttempt CompletedLeaderboardAttempt =>
            leaderboardAttempt?.IsCompleted == true ? leaderboardAttempt : null;
        /// <summary>
        /// Returns the stored task; exceptions from the upload call itself are caught inside
        /// UploadLeaderboardAsync.
        /// </summary>
        internal static UniTask WaitForLeaderboardUploadAsync() => leaderboardUpload;

        internal static bool CanUseChallengeWeapons => IsChallengeWeaponRoom(POBSceneManager.CurrentRoomName);
        /// <summary>
        /// True for the regular tower room named in LevelConfig's unique rooms or for any floor
        /// room of the weekly tower config. Names compare ordinally, so a case difference does not
        /// match, and blank names are rejected up front.
        /// </summary>
        internal static bool IsChallengeWeaponRoom(string roomName)
        {
            if (string.IsNullOrWhiteSpace(roomName)) return false;
            var levelConfig = ConfigLoadSingleton<LevelConfig>.Current;
            if (levelConfig && levelConfig.UniqueRoom.TryGetValue(RoomType.RoomTower, out var regularTowerRoom) &&
                StringComparer.Ordinal.Equals(roomName, regularTowerRoom))
                return true;
            return ConfigInitSingleton<WeeklyChallengeConfig>.Current is { } weekly &&
                weekly.TowerChallenge?.Floors?.Any(floor =>
                    floor != null && StringComparer.Ordinal.Equals(floor.RoomId, roomName)) == true;
        }

        /// <summary>
        /// Requires the WeeklyChallenge run mode, the tower track and a committed slot; after
        /// PrepareReturnToLobby it is false because the slot is null.
        /// </summary>
        public static bool IsWeeklyTowerRun
        {
            get
            {
                return POBSceneManager.CurrentRunMode == GameRunMode.WeeklyChallenge &&
                       global::MonoSingleton<WeeklyChallengeManager>.Instance?.CurrentTrack ==
                       WeeklyChallengeTrackType.Tower &&
                       CurrentSlot != null;
            }
        }

        /// <summary>
        /// Looser than IsWeeklyTowerRun: with the tower track active, any one of a slot, a pending
        /// lobby return or the WeeklyChallenge run mode is enough, so the lobby return still
        /// happens after the slot was cleared.
        /// </summary>
        public static bool ShouldReturnToLobby
        {
            get
            {
                return global::MonoSingleton<WeeklyChallengeManager>.Instance?.CurrentTrack ==
                       WeeklyChallengeTrackType.Tower &&
                    (CurrentSlot != null || returnToLobbyPending ||
                    POBSceneManager.CurrentRunMode == GameRunMode.WeeklyChallenge);
            }
        }

        /// <summary>
        /// Runs at subsystem registration, before the first scene loads, so the static fields start
        /// from defaults in each play session even when the domain is not reloaded.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetRuntimeState()
        {
            CurrentSlot = null;
            CurrentWeapon = null;
            LastError = null;
            LastErrorKey = "Weekly_TowerUnavailable";
            activeAttemptId = null;
            attemptInvalidReason = null;
            returnToLobbyPending = false;
            beginAttemptVersion = 0;
            leaderboardAttempt = null;
            leaderboardUpload = UniTask.CompletedTask;
            currentRetry = null;
        }

        public static UniTask<bool> BeginAttemptAsync(string slotId)
        {
            return BeginAttemptCoreAsync(slotId);
        }

        /// <summary>
        /// directRetry is set only by RetryFromSaveAsync and lets the staleness checks accept a
        /// non-tower room as long as gameplay is not running. Every failure returns false with
        /// LastError set.
        /// </summary>
        private static async UniTask<bool> BeginAttemptCoreAsync(string slotId, bool directRetry = false)
        {
            // The pre-increment claims this call. For example, if two begins start at version 4,
            // the first gets 5 and the second gets 6, so the first fails its next
            // IsBeginAttemptCurrent check.
            int beginVersion = ++beginAttemptVersion;
            // Room name and transition version are captured so that a room change during any await
            // marks this begin as stale.
            var lobbyRoomName = POBSceneManager.CurrentRoomName;
            int lobbyRoomTransitionVersion = POBSceneManager.CurrentRoomTransitionVersion;
            // Results left by an earlier attempt are cleared before any validation, so a failure
            // here reports only its own error.
            LastError = null;
            LastErrorKey = "Weekly_TowerUnavailable";
            leaderboardAttempt = null;
            leaderboardUpload = UniTask.CompletedTask;
            currentRetry = null;
            attemptInvalidReason = null;
            returnToLobbyPending = false;

            var manager = global::MonoSingleton<WeeklyChallengeManager>.Instance;
            var utcNow = PlatformServiceFactory.Instance.GetServerUtcNowOrFallback(DateTime.UtcNow);
            WeeklyBeginRunError beginError = WeeklyBeginRunError.NotReady;
            if (manager == null || !manager.CanBeginTowerChallenge(utcNow, out beginError))
            {
                LastError = $"Weekly tower start rejected: {beginError}.";
                return false;
            }

            // Even before any await, this confirms the preconditions: the same manager on the
            // tower track, run mode None and, for a normal begin, standing in the tower room.
            if (!IsBeginAttemptCurrent(beginVersion, manager, lobbyRoomName, lobbyRoomTransitionVersion, directRetry))
            {
                LastError = "Weekly tower start was interrupted.";
                return false;
            }

            if (!WorkshopSessionIntegrity.CanAwardOfficialProgress)
            {
                LastError = "Weekly tower challenges require an official session.";
                return false;
            }

            var attemptPlan = manager.TowerPlan;
            if (!attemptPlan.TryGetSlot(slotId, out var slot))
            {
                LastError = "Weekly tower slot is missing from the frozen plan.";
                return false;
            }
            if (!WeeklyTowerChallengePlanBuilder.TryResolveGameplayRules(
                    manager.Config.TowerChallenge, slot, out var gameplayRules, out var resolveError))
            {
                LastError = resolveError;
                return false;
            }

            var core = PersistentSingleton<Player>.Instance?.Core;
            if (!core)
            {
                LastError = "Weekly tower player Core is unavailable.";
                return false;
            }
            if (!TryGetSelectedWeapon(core, manager.Config.TowerChallenge, manager.TowerPlan, out var selectedWeapon, out var weaponError))
            {
                LastError = weaponError;
                return false;
            }
            // Each await below is followed by IsBeginAttemptCurrent, because the player may change
            // rooms or another begin may start while loading.
            var selectedWeaponData = await WeaponDataProvider.LoadWeaponAsync(selectedWeapon.WeaponId);
            if (!IsBeginAttemptCurrent(beginVersion, manager, lobbyRoomName, lobbyRoomTransitionVersion, directRetry))
            {
                LastError = "Weekly tower start was interrupted.";
                return false;
            }
            // The loaded data must be a primary weapon whose rarity equals the rarity frozen in
            // the weapon rule.
            if (!selectedWeaponData || selectedWeaponData.WeaponType != WeaponType.Primary ||
                selectedWeaponData.Rarity != selectedWeapon.WeaponRarity)
            {
                LastError = $"Weekly tower weapon '{selectedWeapon.WeaponId}' is missing or does not match its frozen rule.";
                return false;
            }
            // The selection is read again because the inventory may have changed during the load;
            // a different weapon id fails even if it would also pass the rule.
            if (!TryGetSelectedWeapon(core, manager.Config.TowerChallenge, manager.TowerPlan, out var secondSelectedWeapon, out weaponError) ||
                !StringComparer.Ordinal.Equals(secondSelectedWeapon.WeaponId, selectedWeapon.WeaponId))
            {
                LastError = string.IsNullOrWhiteSpace(weaponError) ? "Weekly tower weapon changed while the challenge was starting." : weaponError;
                return false;
            }

            // Every spawn entity must be registered before committing; a single unknown id aborts
            // the begin.
            foreach (var spawn in slot.EntitySpawns)
            {
                if (!EntityUtility.TryPreloadEntityName(spawn.EntityId))
                {
                    LastError = $"Weekly tower entity '{spawn.EntityId}' is not registered.";
                    return false;
                }
            }

            if (!await RoomUtility.EnsureRoomLoadableAsync(slot.RoomId))
            {
                LastError = "Weekly tower room is unavailable.";
                return false;
            }
            if (!IsBeginAttemptCurrent(beginVersion, manager, lobbyRoomName, lobbyRoomTransitionVersion, directRetry))
            {
                LastError = "Weekly tower start was interrupted.";
                return false;
            }

            // A fresh id for each attempt lets OwnsBeginAttemptState tell this attempt apart from
            // a later one that uses the same slot.
            var attemptId = Guid.NewGuid().ToString("N");
            var weaponInventory = core.GetCoreComponent<PlayerInventory>().WeaponInventory;
            // The secondary weapon is optional; when it is absent, SecondaryWeaponId stays null
            // and a retry skips it.
            weaponInventory.CurrentStatus.TryGetValue(WeaponType.Secondary, out var selectedSecondaryWeapon);
            var retry = new WeeklyTowerRetryData
            {
                PlanHash = attemptPlan.PlanHash,
                SlotId = slot.SlotId,
                SlotHash = slot.SlotHash,
                RoomId = slot.RoomId,
                PrimaryWeaponId = selectedWeapon.WeaponId,
                SecondaryWeaponId = selectedSecondaryWeapon?.WeaponId
            };
            // Shared state is committed from here on. Run mode becomes WeeklyChallenge, so
            // IsBeginAttemptCurrent, which requires None, can no longer pass, and
            // OwnsBeginAttemptState takes over as the ownership check.
            DifficultyPanel.PrepareWeeklyTowerRunState();
            global::PersistentSingleton<POBSceneManager>.Instance.ClearLoadedRunIdentity();
            POBSceneManager.CurrentRunMode = GameRunMode.WeeklyChallenge;
            CurrentSlot = slot;
            CurrentWeapon = selectedWeapon.Copy();
            activeAttemptId = attemptId;
            leaderboardAttempt = new WeeklyTowerLeaderboardAttempt(manager.TowerPlan, slot);
            manager.BeginTowerRun();
            var rulesApplied = await manager.ApplyTowerRulesAsync(core, gameplayRules);
            // If another flow has already replaced the run state, this begin returns without
            // rolling back and leaves that flow's state intact.
            if (!OwnsBeginAttemptState(manager, lobbyRoomName, lobbyRoomTransitionVersion, attemptId, slot)) return false;
            var weaponStillSelected = TryGetSelectedWeapon(core, manager.Config.TowerChallenge, manager.TowerPlan, out var currentWeapon, out weaponError) &&
                StringComparer.Ordinal.Equals(currentWeapon.WeaponId, selectedWeapon.WeaponId);
            WeeklyBeginRunError finalError;
            // Also rechecks that the plan still matches the plan and slot hashes captured in
            // retry, and that the manager would still allow a start at the current time.
            var attemptStillCurrent = beginAttemptVersion == beginVersion && retry.Matches(manager.TowerPlan) &&
                manager.CanBeginTowerChallenge(PlatformServiceFactory.Instance.GetServerUtcNowOrFallback(DateTime.UtcNow), out finalError);
            if (!rulesApplied || !weaponStillSelected || !attemptStillCurrent || !StringComparer.Ordinal.Equals(activeAttemptId, attemptId) || CurrentSlot != slot)
            {
                // Picks the most specific message: rule failure first, then weapon change,
                // otherwise a generic interruption.
                var rollbackError = !rulesApplied ? "Weekly tower random rules could not be applied." :
                    !weaponStillSelected ? string.IsNullOrWhiteSpace(weaponError) ? "Weekly tower weapon changed while challenge rules were applied." : weaponError :
                    "Weekly tower start was interrupted.";
                RollbackBeginAttemptIfOwned(manager, lobbyRoomName, lobbyRoomTransitionVersion, attemptId, slot, rollbackError);
                return false;
            }
            // The player is reset only after every check passes: difficulty applied, cards
            // removed, health healed, stamina filled, shield zeroed, and ultimate and movement
            // state reset.
            DifficultyPanel.ApplyRunDifficulty();
            ClearChallengeCards(core);
            global::PersistentSingleton<Player>.Instance.Heal(true);
            global::PersistentSingleton<Player>.Instance.Stats.Stamina.SetCurrent(global::PersistentSingleton<Player>.Instance.Stats.Stamina.MaxValue);
            global::PersistentSingleton<Player>.Instance.Stats.Shield.SetCurrent(0f);
            global::PersistentSingleton<Player>.Instance.UltimateState.HandleRestart();
            global::PersistentSingleton<Player>.Instance.ResetTransientMovementStateForRoomEntry();
            // The secondary weapon is read again because applying rules may have changed it; the
            // retry records what is equipped at entry.
            weaponInventory.CurrentStatus.TryGetValue(WeaponType.Secondary, out selectedSecondaryWeapon);
            retry.SecondaryWeaponId = selectedSecondaryWeapon?.WeaponId;
            // Retry data becomes visible to CaptureRetry only now, so a failed begin never leaves
            // retry data behind.
            currentRetry = retry;
            global::MonoSingleton<GameTimer>.Instance?.ResetForNewAttempt();
            GameProgressManager.ResetRoundProgressForNewRun(true);
            // The room change comes last, after every field set by this begin is in place.
            global::PersistentSingleton<POBSceneManager>.Instance.ChangeToTowerRoom(slot.RoomId);
            return true;
        }
        /// <summary>
        /// Rebuilds the saved weapons and starts a new attempt in the same slot. It reads
        /// beginAttemptVersion without incrementing it, so the inner begin takes requestVersion +
        /// 1, and Current also requires the player to still be in the saved room.
        /// </summary>
        internal static async UniTask<bool> RetryFromSaveAsync(WeeklyTowerRetryData retry)
        {
            var manager = global::MonoSingleton<WeeklyChallengeManager>.Instance;
            int requestVersion = beginAttemptVersion;
            int roomVersion = POBSceneManager.CurrentRoomTransitionVersion;
            string roomName = POBSceneManager.CurrentRoomName;
            bool Current() => IsBeginAttemptCurrent(requestVersion, manager, roomName, roomVersion, true) &&
                StringComparer.Ordinal.Equals(roomName, retry?.RoomId);
            var utcNow = PlatformServiceFactory.Instance.GetServerUtcNowOrFallback(DateTime.UtcNow);
            // Returns false without setting LastError if the request is stale, the plan no longer
            // matches the saved hashes, a start is not allowed now, or the weapon rule cannot be
            // resolved.
            if (!Current() || retry?.Matches(manager.TowerPlan) != true || !manager.CanBeginTowerChallenge(utcNow, out var beginError)
                || !WeeklyTowerChallengePlanBuilder.TryResolveWeaponRule(
                    manager.Config.TowerChallenge, manager.TowerPlan, out var weaponRule, out var weaponError))
                return false;

            // Weapons are built fresh from loaded data at the rule's enhancement level, restricted
            // to the weekly tower and then validated, so each one matches the rule rather than an
            // earlier inventory state.
            var weapons = new List<WeaponStatus>();
            foreach (var (type, id) in new[] {
                (WeaponType.Primary, retry.PrimaryWeaponId),
                (WeaponType.Secondary, retry.SecondaryWeaponId) })
            {
                // An empty secondary id means no secondary was equipped; the primary entry is
                // never skipped.
                if (type == WeaponType.Secondary && string.IsNullOrEmpty(id)) continue;
                var weaponData = await WeaponDataProvider.LoadWeaponAsync(id);
                if (!Current() || !retry.Matches(manager.TowerPlan) || !weaponData) return false;
                var status = new WeaponStatus();
                status.SetData(weaponData);
                status.SetEnhancementLevel(weaponRule.WeaponEnhancementLevel);
                status.RestrictToWeeklyTower();
                if (!ValidateEquippedWeapon(status, type, weaponRule, out weaponError)) return false;
                weapons.Add(status);
            }
            // All weapons are loaded and validated before the inventory is touched, so any failure
            // above leaves the inventory unchanged.
            var inventory = global::PersistentSingleton<Player>.Instance?.Core
                .GetCoreComponent<PlayerInventory>()?.WeaponInventory;
            if (!Current() || inventory == null) return false;
            // Temporary weapons are removed, then each rebuilt weapon is added through
            // AddWeaponEvent, primary first.
            inventory.RemoveAllTemporaryWeapons();
            foreach (var status in weapons)
                SubjectEvent<AddWeaponEvent, Core, WeaponStatus>
                    .Trigger(global::PersistentSingleton<Player>.Instance.Core, status);
            try
            {
                // The inner begin receives directRetry, so it accepts the floor room as its
                // starting room.
                return await BeginAttemptCoreAsync(retry.SlotId, true);
            }
            catch (Exception exception)
            {
                // Rolls back only when the inner begin was the last to claim a version. For
                // example, with request 7 a current value of 8 rolls back, while 9 means a later
                // begin or cancel owns the state. The rethrow keeps the exception visible to the
                // caller.
                if (beginAttemptVersion == requestVersion + 1)
                    RollbackBeginAttemptIfOwned(manager, roomName, roomVersion, activeAttemptId, CurrentSlot,
                        exception.Message);
                throw;
            }
        }
        /// <summary>
        /// Undoes a committed begin only while this call still owns it. It returns the manager to
        /// the tower lobby, clears slot, weapon, attempt id, retry and leaderboard state, resets
        /// run mode to None and records the error; when ownership has passed on, it returns false
        /// and changes nothing.
        /// </summary>
        internal static bool RollbackBeginAttemptIfOwned(
            WeeklyChallengeManager manager, string roomName, int roomTransitionVersion,
            string attemptId, WeeklyTowerChallengeSlotSnapshot slot, string error)
        {
            if (!OwnsBeginAttemptState(manager, roomName, roomTransitionVersion, attemptId, slot)) return false;
            manager.ReturnToTowerLobby();
            currentRetry = null; CurrentSlot = null; CurrentWeapon = null; activeAttemptId = null;
            leaderboardAttempt = null;
            POBSceneManager.CurrentRunMode = GameRunMode.None;
            LastError = error;
            return true;
        }
        /// <summary>
        /// Ownership means the same manager instance on the tower track, WeeklyChallenge mode, an
        /// unchanged room name and transition version, and a matching non-empty attempt id and slot
        /// reference.
        /// </summary>
        private static bool OwnsBeginAttemptState(WeeklyChallengeManager manager, string roomName, int roomTransitionVersion,
            string attemptId, WeeklyTowerChallengeSlotSnapshot slot) => manager && manager == global::MonoSingleton<WeeklyChallengeManager>.Instance && manager.CurrentTrack == WeeklyChallengeTrackType.Tower
            && POBSceneManager.CurrentRunMode == GameRunMode.WeeklyChallenge && StringComparer.Ordinal.Equals(POBSceneManager.CurrentRoomName, roomName)
            && POBSceneManager.CurrentRoomTransitionVersion == roomTransitionVersion && !string.IsNullOrEmpty(attemptId)
            && StringComparer.Ordinal.Equals(activeAttemptId, attemptId) && CurrentSlot == slot;
        /// <summary>
        /// Bumping the version makes every in-flight begin or retry fail its next staleness check;
        /// it does not undo state that has already been committed.
        /// </summary>
        internal static void CancelPendingBeginAttempt() => beginAttemptVersion++;

        /// <summary>
        /// Returns true for a repeated clear once the manager has recorded a completed run, and
        /// false when the attempt was invalidated.
        /// </summary>
        public static bool CompleteCurrentClear()
        {
            if (!IsWeeklyTowerRun)
            {
                LastError = "Weekly tower clear has no active challenge.";
                return false;
            }
            if (string.IsNullOrWhiteSpace(activeAttemptId))
            {
                if (global::MonoSingleton<WeeklyChallengeManager>.Instance.HasCompletedRun) return true;
                LastError = "Weekly tower clear has no active attempt.";
                return false;
            }
            if (!string.IsNullOrWhiteSpace(attemptInvalidReason))
            {
                LastError = attemptInvalidReason;
                return false;
            }

            // Scores only when the battle result is valid and the session is still official. The
            // upload is preserved so that WaitForLeaderboardUploadAsync can await it more than
            // once.
            if (leaderboardAttempt?.TryComplete(BattleManager.LastResult,
                    WorkshopSessionIntegrity.CanAwardOfficialProgress) == true)
                leaderboardUpload = UploadLeaderboardAsync(leaderboardAttempt.BoardName, leaderboardAttempt.Score).Preserve();
            // Clearing the id sends a second call into the no-attempt branch above.
            activeAttemptId = null;
            LastError = null;
            currentRetry = null;
            global::MonoSingleton<WeeklyChallengeManager>.Instance.CompleteTowerRun();
            return true;
        }

        /// <summary>
        /// Skips platforms without leaderboards; an upload exception is logged and an alert is
        /// shown instead of the exception propagating.
        /// </summary>
        private static async UniTask UploadLeaderboardAsync(string boardName, int score)
        {
            if (!PlatformServiceFactory.Instance.SupportsLeaderboards) return;
            try
            {
                await PlatformServiceFactory.Instance.UploadWeeklyChallengeScoreAsync(boardName, score);
            }
            catch (Exception exception)
            {
                Debug.LogWarning($"[WeeklyTower] Leaderboard upload failed ({boardName}): {exception.Message}");
                LocalizationUtilities.ShowAlertFromUITable("SteamNotConnected");
            }
        }

        /// <summary>
        /// Only the first invalidation during a tower run is kept, and a blank reason falls back to
        /// a default message. Dropping leaderboardAttempt prevents any score for this attempt.
        /// </summary>
        internal static void InvalidateCurrentAttempt(string reason)
        {
            if (!IsWeeklyTowerRun || !string.IsNullOrWhiteSpace(attemptInvalidReason)) return;
            attemptInvalidReason = string.IsNullOrWhiteSpace(reason) ? "Weekly tower challenge content did not load completely." : reason;
            LastError = attemptInvalidReason;
            leaderboardAttempt = null;
        }

        /// <summary>
        /// Drops all attempt state, including any invalidation reason, and marks a pending lobby
        /// return that keeps ShouldReturnToLobby true until MarkLobbyEntered is called.
        /// </summary>
        public static void PrepareReturnToLobby()
        {
            currentRetry = null;
            returnToLobbyPending = true;
            activeAttemptId = null;
            attemptInvalidReason = null;
            CurrentSlot = null;
            CurrentWeapon = null;
            leaderboardAttempt = null;
            global::MonoSingleton<WeeklyChallengeManager>.Instance?.ReturnToTowerLobby();
        }

        internal static void MarkLobbyEntered()
        {
            returnToLobbyPending = false;
        }

        /// <summary>
        /// Reads the equipped primary, resolves the plan's weapon rule and checks all equipped
        /// weapons against it; the snapshot takes rarity and enhancement level from the rule, not
        /// from the weapon. LastErrorKey becomes the choose-weapon key when no primary is equipped
        /// or the equipment fails the rule, but not when the rule cannot be resolved.
        /// </summary>
        private static bool TryGetSelectedWeapon(Core core, WeeklyTowerChallengeConfig config, WeeklyTowerChallengePlan plan, out WeeklyTowerWeaponSnapshot selectedWeapon, out string error)
        {
            selectedWeapon = null;
            error = null;
            var weaponInventory = core?.GetCoreComponent<PlayerInventory>()?.WeaponInventory;
            if (weaponInventory?.CurrentStatus == null ||
                !weaponInventory.CurrentStatus.TryGetValue(WeaponType.Primary, out var weapon) ||
                weapon == null || string.IsNullOrWhiteSpace(weapon.WeaponId))
            {
                error = "Choose a weekly tower primary weapon in the lobby before entering.";
                LastErrorKey = "Weekly_TowerChooseWeapon";
                return false;
            }
            if (!WeeklyTowerChallengePlanBuilder.TryResolveWeaponRule(config, plan, out var weaponRule, out error))
                return false;
            if (!ValidateEquippedWeapons(weaponInventory.CurrentStatus, weaponRule, out error))
            {
                LastErrorKey = "Weekly_TowerChooseWeapon";
                return false;
            }

            selectedWeapon = new WeeklyTowerWeaponSnapshot
            {
                WeaponId = weapon.WeaponId,
                WeaponRarity = weaponRule.WeaponRarity,
                WeaponEnhancementLevel = weaponRule.WeaponEnhancementLevel
            };
            return true;
        }

        public static string LastErrorKey { get; private set; } = "Weekly_TowerUnavailable";

        /// <summary>
        /// The primary is required, and the secondary is checked only if one is equipped. The
        /// default error covers a missing primary; a failing check replaces it with its mismatch
        /// message.
        /// </summary>
        internal static bool ValidateEquippedWeapons(
            IReadOnlyDictionary<WeaponType, WeaponStatus> equipped,
            WeeklyTowerChallengeRule weaponRule,
            out string error)
        {
            error = "Choose a weekly tower primary weapon in the lobby before entering.";
            if (equipped == null || !equipped.TryGetValue(WeaponType.Primary, out var primary) ||
                !ValidateEquippedWeapon(primary, WeaponType.Primary, weaponRule, out error))
            {
                return false;
            }
            if (equipped.TryGetValue(WeaponType.Secondary, out var secondary) && secondary != null &&
                !ValidateEquippedWeapon(secondary, WeaponType.Secondary, weaponRule, out error))
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// A weapon passes only if its data has the expected slot type, the rule's rarity and exact
        /// enhancement level, an id found ordinally in the rule's list, and no random affixes,
        /// forges or extra abilities. A null rule or id list fails every weapon.
        /// </summary>
        internal static bool ValidateEquippedWeapon(
            WeaponStatus status, WeaponType weaponType, WeeklyTowerChallengeRule weaponRule, out string error)
        {
            error = null;
            if (status == null || !status.WeaponData || weaponRule?.WeaponIds == null ||
                status.WeaponData.WeaponType != weaponType ||
                status.WeaponData.Rarity != weaponRule.WeaponRarity ||
                !weaponRule.WeaponIds.Contains(status.WeaponId, StringComparer.Ordinal) ||
                status.EnhancementLevel != weaponRule.WeaponEnhancementLevel ||
                status.RuntimeRandomAffixes is { Count: > 0 } ||
                status.AppliedForges is { Count: > 0 } || status.ExtraAbilities is { Count: > 0 })
            {
                error = $"The equipped {weaponType} weapon does not match the weekly tower weapon rule.";
                return false;
            }
            return true;
        }

        /// <summary>
        /// The begin is stale when the version moved, the manager instance changed, the track left
        /// Tower, a run already started, or the room changed by name or transition version. A
        /// normal begin must be in a tower room; a direct retry instead needs a player whose
        /// gameplay runtime is not active.
        /// </summary>
        private static bool IsBeginAttemptCurrent(int version, WeeklyChallengeManager manager, string roomName, int roomTransitionVersion, bool directRetry = false)
            => beginAttemptVersion == version &&
                manager == global::MonoSingleton<WeeklyChallengeManager>.Instance &&
                manager?.CurrentTrack == WeeklyChallengeTrackType.Tower &&
                POBSceneManager.CurrentRunMode == GameRunMode.None &&
                (directRetry
                    ? PersistentSingleton<Player>.Instance &&
                        !PersistentSingleton<Player>.Instance.IsGameplayRuntimeActive
                    : POBSceneManager.CurrentRoomType == RoomType.RoomTower) &&
                StringComparer.Ordinal.Equals(POBSceneManager.CurrentRoomName, roomName) &&
                POBSceneManager.CurrentRoomTransitionVersion == roomTransitionVersion;

        /// <summary>
        /// Cards are gathered into a list first, so removal events do not change the collections
        /// being enumerated; null entries are skipped.
        /// </summary>
        private static void ClearChallengeCards(Core core)
        {
            var inventory = core.GetCoreComponent<PlayerInventory>();
            if (inventory?.CardInventory == null) return;
            foreach (var card in inventory.CardInventory.CardStatus.Values
                .SelectMany(status => status.CardsData)
                .Where(card => card != null).ToList())
            {
                SubjectEvent<RemoveCardEvent, Core, CardMutationContext>.Trigger(core, card);
            }
        }
    }

    /// <summary>
    /// Scoring record for one attempt, with a board name built from the plan's cycle start and the
    /// slot number and a score set at most once.
    /// </summary>
    internal sealed class WeeklyTowerLeaderboardAttempt
    {
        public string BoardName { get; }
        public DateTime CycleStartUtc { get; }
        public int FloorNumber { get; }
        public int Score { get; private set; }
        public bool IsCompleted { get; private set; }

        public WeeklyTowerLeaderboardAttempt(WeeklyTowerChallengePlan plan, WeeklyTowerChallengeSlotSnapshot slot)
        {
            // Plan ticks are tagged as UTC before the board name is built from them.
            CycleStartUtc = new DateTime(plan.CycleStartUtcTicks, DateTimeKind.Utc);
            FloorNumber = slot.SlotNumber;
            BoardName = LeaderboardNameBuilder.WeeklyTower(CycleStartUtc, FloorNumber);
        }

        /// <summary>
        /// Rejects a second completion, unofficial sessions, an empty board name, invalid results,
        /// and battle times that are NaN, infinite, not positive, or at least int.MaxValue / 100,
        /// which is about 21,474,836.47 seconds. A computed score of zero or less also fails and
        /// leaves IsCompleted false.
        /// </summary>
        public bool TryComplete(BattleResultSnapshot result, bool official)
        {
            if (IsCompleted || !official || string.IsNullOrEmpty(BoardName) || !result.IsValid ||
                float.IsNaN(result.BattleTime) || float.IsInfinity(result.BattleTime) ||
                result.BattleTime <= 0f || result.BattleTime * 100d >= int.MaxValue) return false;
            Score = WeeklyChallengeManager.ToLeaderboardScore(result.BattleTime);
            if (Score <= 0) return false;
            IsCompleted = true;
            return true;
        }
    }
}
