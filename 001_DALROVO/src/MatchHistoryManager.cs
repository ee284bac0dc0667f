/*
 * Keeps a per-save-slot list of finished run records in the static HistoryData and stores it under
 * one permanent save key. Start subscribes to slot switch and delete, save and load, player death
 * and run-completion events, then loads the current slot; OnDestroy removes those same
 * subscriptions. A player death or a run completion goes to RecordMatch, which skips training
 * sessions and builds a record from the current run's timers, inventory, damage counters, bans and
 * competitive context. It then appends the record, saves and flushes. Static readers return the
 * stored records or a tally of them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DALROVO.CoreSystem;
using DALROVO.Managers;
using DALROVO.Utilities.Interfaces;
using UnityEngine;
using Cysharp.Threading.Tasks;
using TALVOLIX;

namespace DALROVO
{
    /// <summary>
    /// 지난 기록 저장 및 관리 매니저
    /// 게임 오버/클리어 시 자동으로 기록 저장
    /// </summary>
    public class MatchHistoryManager : MonoSingleton<MatchHistoryManager>
    {
        /// <summary>
        /// All slots share this key. Which slot's data is read or written depends on
        /// SaveUtilities.CurrentSlotIndex at call time.
        /// </summary>
        private const string SaveKey = "MatchHistory";
        /// <summary>
        /// It is static and shared by every caller, and it is replaced whole on load or on deletion
        /// of the current slot. Code that holds an old reference keeps the old data.
        /// </summary>
        public static MatchHistoryData HistoryData { get; private set; } = new MatchHistoryData();

        #region Event Handlers

        /// <summary>
        /// Reloads history from the newly active slot. During a dry-run switch it returns early, so
        /// HistoryData stays as it was.
        /// </summary>
        static void OnSlotSwitched(int newSlotIndex)
        {
            if (SaveUtilities.SlotSwitchDryRun) return;
            Load();
        }

        /// <summary>
        /// Deleting any slot other than the current one leaves memory untouched. Deleting the
        /// current slot swaps in an empty history without saving it.
        /// </summary>
        static void OnSlotDeleted(int deletedSlotIndex)
        {
            if (SaveUtilities.SlotSwitchDryRun) return;
            if (deletedSlotIndex != SaveUtilities.CurrentSlotIndex) return;
            HistoryData = new MatchHistoryData();
        }

        #endregion

        #region Unity Lifecycle

        /// <summary>
        /// The handlers are registered before the first Load, so a save or slot event raised after
        /// this point works on loaded data.
        /// </summary>
        void Start()
        {
            BaseEvent<SlotSwitchedEvent, int>.Register(OnSlotSwitched);
            BaseEvent<SlotDeletedEvent, int>.Register(OnSlotDeleted);
            BaseEvent<SaveGameEvent>.Register(Save);
            BaseEvent<LoadGameEvent>.Register(Load);
            Death.OnDeath += HandleDeath;
            BaseEvent<RunCompletionEvent>.Register(HandleFinishGame);
            Load();
        }

        /// <summary>
        /// This mirrors every subscription in Start, so a destroyed instance leaves no static
        /// handler or death callback behind.
        /// </summary>
        void OnDestroy()
        {
            BaseEvent<SlotSwitchedEvent, int>.Unregister(OnSlotSwitched);
            BaseEvent<SlotDeletedEvent, int>.Unregister(OnSlotDeleted);
            BaseEvent<SaveGameEvent>.Unregister(Save);
            BaseEvent<LoadGameEvent>.Unregister(Load);
            Death.OnDeath -= HandleDeath;
            BaseEvent<RunCompletionEvent>.Unregister(HandleFinishGame);
        }

        #endregion

        #region Save/Load

        /// <summary>
        /// Any exception from AddPermKey is only logged, so a failed save never interrupts the
        /// game-over flow that called it.
        /// </summary>
        static void Save()
        {
            try
            {
                SaveUtilities.AddPermKey(SaveKey, HistoryData);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[MatchHistoryManager] Save failed: {ex.Message}");
            }
        }

        /// <summary>
        /// If the slot has no stored history, the fresh empty MatchHistoryData passed in is used as
        /// the fallback.
        /// </summary>
        static void Load()
        {
            HistoryData = SaveUtilities.LoadPermKey(SaveKey, new MatchHistoryData());
        }

        /// <summary>
        /// Reads the current slot's stored history without assigning HistoryData, so in-memory
        /// records that are not yet saved are not overwritten.
        /// </summary>
        internal static MatchHistoryData LoadSavedHistoryForCurrentSlot()
        {
            return SaveUtilities.LoadPermKey(SaveKey, new MatchHistoryData());
        }

        #endregion

        #region Record Creation

        /// <summary>
        /// It returns early when no Player instance exists, so death events outside a player
        /// session record nothing.
        /// </summary>
        void HandleDeath(DamageData info)
        {
            if (Player.Instance == null) return;
            // && binds tighter than ||. The check passes when the target core is the player's
            // core, or when no target core is given and the player's Death component exists with
            // IsDying set.
            var isLocalPlayerTarget = info.TargetCore == Player.Instance.Core
                || info.TargetCore == null && Player.Instance.Core.GetCoreComponent<Death>() is { IsDying: true };
            if (isLocalPlayerTarget)
            {
                // The killer name comes from GameProgressManager at the moment of death. The
                // run-completion path passes null instead.
                RecordMatch(MatchEndType.Death, GameProgressManager.Killer);
            }
        }

        /// <summary>
        /// 게임 클리어 시 기록 생성
        /// </summary>
        void HandleFinishGame()
        {
            // EndlessRoom maps to Endless and RoomTower maps to Tower. Every other room type
            // counts as a Clear.
            var endType = POBSceneManager.CurrentRoomType switch
            {
                RoomType.EndlessRoom => MatchEndType.Endless,
                RoomType.RoomTower => MatchEndType.Tower,
                _ => MatchEndType.Clear
            };

            RecordMatch(endType, null);
        }

        /// <summary>
        /// The order is append, then Save, then flush. Save writes the permanent key first, so the
        /// dirty flush that follows includes the new record.
        /// </summary>
        void RecordMatch(MatchEndType endType, string killer)
        {
            // Training Room sessions are not match history candidates.
            if (TrainingService.IsTrainingActive) return;

            // Build the breakdown from current run diagnostics and append it to local history.
            var record = BuildCurrentRunRecord(endType, killer);
            // The record is appended even if the Save below fails. The in-memory history then
            // holds a record the slot may lack.
            HistoryData.AddRecord(record);

            // Save history alongside the current local player data.
            Save();

            DALROVO.POBUtilities.EndlessCardCountDiagnostics.MeasureRuntimeRoute(DALROVO.POBUtilities.EndlessCardCountDiagnosticRoute.MatchHistoryFlush, SaveUtilities.FlushDirtyOnly);
        }

        #endregion

        #region Build Record

        /// <summary>
        /// This is a public entry that wraps the real builder in a diagnostics timing route. The
        /// result is whatever the core builder returns.
        /// </summary>
        public static MatchHistoryRecord BuildCurrentRunRecord(MatchEndType endType, string killer)
            => DALROVO.POBUtilities.EndlessCardCountDiagnostics.MeasureRuntimeRoute(DALROVO.POBUtilities.EndlessCardCountDiagnosticRoute.MatchHistoryBuildRecord, () => BuildCurrentRunRecordCore(endType, killer));

        /// <summary>
        /// Every input is read null-tolerantly. A missing player, inventory, timer or damage
        /// counter yields zeros, empty strings or empty collections rather than an exception.
        /// </summary>
        private static MatchHistoryRecord BuildCurrentRunRecordCore(MatchEndType endType, string killer)
        {
            var player = Player.Instance;
            var inventory = player?.Core?.GetCoreComponent<PlayerInventory>();
            var damageData = DamageCounter.Instance?.SaveData();
            var competitiveContext = CompetitiveRunContext.Current;

            // A context built for a different run mode is dropped. A leftover weekly context
            // therefore cannot stamp weekly fields onto a normal run.
            if (competitiveContext != null && !competitiveContext.IsForRunMode(POBSceneManager.CurrentRunMode))
            {
                Debug.LogWarning(
                    "[MatchHistory] Ignoring stale competitive context: "
                    + $"currentRunMode={POBSceneManager.CurrentRunMode}, "
                    + $"staleRunId='{competitiveContext.Generation?.RunId ?? "<null>"}'.");
                competitiveContext = null;
            }

            var weeklyManager = WeeklyChallengeManager.Instance;
            bool isWeeklyChallengeRun = POBSceneManager.CurrentRunMode == GameRunMode.WeeklyChallenge
                && weeklyManager != null;

            // Weekly runs start from an empty set and take only the weekly bans. Other runs use
            // the player's own effective bans. The two sources are never mixed.
            var bannedCardSeries = isWeeklyChallengeRun
                ? new HashSet<ItemSeries>()
                : CollectionBanAccess.GetEffectivePlayerBannedCardSeries();
            if (isWeeklyChallengeRun)
            {
                // A null ActiveCardBans becomes an empty sequence, leaving the set empty.
                bannedCardSeries.UnionWith(weeklyManager.ActiveCardBans ?? Enumerable.Empty<ItemSeries>());
            }

            var bannedWeaponSeries = isWeeklyChallengeRun
                ? new HashSet<WeaponSeries>()
                : CollectionBanAccess.GetEffectivePlayerBannedWeaponSeries();
            if (isWeeklyChallengeRun)
            {
                bannedWeaponSeries.UnionWith(weeklyManager.ActiveWeaponBans ?? Enumerable.Empty<WeaponSeries>());
            }
            var battleSnapshot = BattleManager.LastResult;
            // For example, a Clear with a valid snapshot takes its times and kills from
            // BattleManager. A Death always reads GameTimer and GameProgressManager, falling back
            // to 0 when GameTimer is absent.
            bool hasBattleSnapshot = ShouldUseBattleResultSnapshot(endType, battleSnapshot);

            // ResourceReduce is a new Dictionary copy. CardIDs flattens every card list, skipping
            // null status entries, null CardsData and null cards, and becomes an empty list if the
            // inventory chain is null. The weekly seed and board key are filled only when the
            // context's generation mode is WeeklyChallenge. Weekly rules are filled only when the
            // scene mode is weekly and a manager exists.
            var record = new MatchHistoryRecord
            {
                RecordTime = DateTime.Now,
                Seed = POBSceneManager.CurrentSeed,
                RunMode = POBSceneManager.CurrentRunMode,
                DifficultyType = DifficultyPanel.CurrentDifficultyType,
                DifficultyAmount = DifficultyPanel.CurrentDifficultyAmount,
                BattleTime = hasBattleSnapshot
                    ? battleSnapshot.BattleTime
                    : (GameTimer.Instance?.BattleTimer ?? 0f),
                TotalTime = hasBattleSnapshot
                    ? battleSnapshot.TotalTime
                    : (GameTimer.Instance?.TotalTimer ?? 0f),
                RoundKills = hasBattleSnapshot
                    ? battleSnapshot.RoundKills
                    : GameProgressManager.SaveData.RoundKills,
                EndType = endType,
                Killer = killer,
                TotalRoomCount = POBSceneManager.TotalRoomCount,
                HighestLevel = GameProgressManager.SaveData.HighestLevelType,
                ResourceReduce = new Dictionary<ResourceType, int>(GameProgressManager.SaveData.RoundResourceReduce),
                FinalResources = MatchHistorySnapshotBuilder.BuildFinalResources(inventory?.ResourceInventory?.CurrentResources),
                CardIDs = DALROVO.POBUtilities.EndlessCardCountDiagnostics.MeasureRuntimeRoute(DALROVO.POBUtilities.EndlessCardCountDiagnosticRoute.MatchHistoryCardIds, () => inventory?.CardInventory?.CardStatus?.Values?.Where(s => s?.CardsData != null).SelectMany(s => s.CardsData).Where(c => c != null).Select(c => c.ID).ToList() ?? new List<string>()),
                CardSeriesSnapshots = DALROVO.POBUtilities.EndlessCardCountDiagnostics.MeasureRuntimeRoute(DALROVO.POBUtilities.EndlessCardCountDiagnosticRoute.MatchHistoryCardSeries, () => MatchHistorySnapshotBuilder.BuildCardSeriesSnapshots(inventory?.CardInventory?.CardStatus)),
                PlayerClassType = player?.CurrentClassType.ToString() ?? string.Empty,
                PlayerClassTier = player != null ? (int)player.CurrentClassTier : 0,
                BannedCardSeries = bannedCardSeries.ToList(),
                BannedWeaponSeries = bannedWeaponSeries.ToList(),
                TopDamageSources = MatchHistorySnapshotBuilder.BuildTopSources(damageData?.sourceStats?.Values, inventory?.WeaponInventory?.CurrentStatus, topN: 3),
                TopIncomingSources = MatchHistorySnapshotBuilder.BuildTopSources(damageData?.incomingSourceStats?.Values, topN: 3),
                WeaponDataSnapshots = MatchHistorySnapshotBuilder.BuildWeaponDataSnapshots(inventory?.WeaponInventory?.CurrentStatus),
                BuffSnapshots = DALROVO.POBUtilities.EndlessCardCountDiagnostics.MeasureRuntimeRoute(DALROVO.POBUtilities.EndlessCardCountDiagnosticRoute.MatchHistoryBuffs, () => MatchHistorySnapshotBuilder.BuildBuffSnapshots(player?.Core?.GetCoreComponent<BuffReceiver>())),
                TalentSnapshots = MatchHistorySnapshotBuilder.BuildTalentSnapshots(inventory?.TalentInventory?.CurrentTalentStatus),
                EquippedKeepsake = MatchHistorySnapshotBuilder.BuildKeepsakeSnapshot(),
                RelicSnapshots = MatchHistorySnapshotBuilder.BuildRelicSnapshots(inventory?.RelicInventory?.Relics),
                PlayerStatSnapshots = MatchHistorySnapshotBuilder.BuildPlayerStatSnapshots(player?.Core?.GetCoreComponent<Stats>()),
                PlayerStatCurrentSnapshots = MatchHistorySnapshotBuilder.BuildPlayerStatCurrentSnapshots(player?.Core?.GetCoreComponent<Stats>()),
                WeeklySeed = competitiveContext?.Generation?.RunMode == GameRunMode.WeeklyChallenge
                    ? TALVOLIXSeedUtility.Encode(competitiveContext.Generation.RawSeed, true)
                    : null,
                WeeklyLeaderboardName = competitiveContext?.Generation?.RunMode == GameRunMode.WeeklyChallenge
                    ? competitiveContext.BoardKey
                    : null,
                WeeklyRuleSnapshots = POBSceneManager.CurrentRunMode == GameRunMode.WeeklyChallenge && weeklyManager != null
                    ? MatchHistorySnapshotBuilder.BuildWeeklyRuleSnapshots(weeklyManager.ActiveRules)
                    : new List<MatchHistoryWeeklyRuleSnapshot>()
            };
            // This is called even when competitiveContext is null, after the context was cleared
            // above for being stale.
            MatchHistorySnapshotBuilder.ApplyCompetitiveSnapshot(record, competitiveContext);

            // Without damage data, the total fields and max-hit fields keep their defaults.
            if (damageData != null)
            {
                record.TotalDamageDealt = damageData.totalDamage;
                record.TotalDamageTaken = damageData.totalDamageTaken;
                record.TotalPoiseDamage = damageData.totalPoiseDamage;
                ApplyMaxHitData(record, damageData);
            }

            return record;
        }

        private static bool ShouldUseBattleResultSnapshot(MatchEndType endType, BattleResultSnapshot snapshot)
        {
            // Player death can create history before BattleManager-owned run completion.
            // Mixing that timer baseline with the snapshot kill count makes DPS spike.
            return endType != MatchEndType.Death && snapshot.IsValid;
        }

        /// <summary>
        /// 최대 단일 대미지 수치 계산
        /// </summary>
        static void ApplyMaxHitData(MatchHistoryRecord record, DamageCounter.DamageCounterData damageData)
        {
            // A null or empty source table leaves MaxHitSource and MaxHitDamage unset.
            if (damageData.sourceStats == null || damageData.sourceStats.Count == 0)
            {
                return;
            }

            // OrderByDescending is stable, so among sources tied on MaxSingleDamage the first in
            // dictionary enumeration order wins.
            var maxSource = damageData.sourceStats.Values
                .OrderByDescending(s => s.MaxSingleDamage)
                .FirstOrDefault();

            // This can only be null when the dictionary stores null values.
            if (maxSource == null)
            {
                return;
            }

            record.MaxHitSource = MatchHistorySourceDisplayUtility.ResolveDisplayName(maxSource);
            record.MaxHitDamage = maxSource.MaxSingleDamage;
        }

        #endregion

        #region Public API

        /// <summary>
        /// It returns the held Records collection itself, not a copy, so records added later show
        /// through. A new empty list is returned when no history exists.
        /// </summary>
        public static IReadOnlyList<MatchHistoryRecord> GetAllRecords() => HistoryData?.Records ?? new List<MatchHistoryRecord>();

        /// <summary>
        /// For example, records of Clear with 10 kills, Death with 5 and Death with 7 give
        /// TotalMatches 3, TotalClears 1, TotalDeaths 2 and TotalKills 22. End types outside the
        /// four cases count only toward TotalMatches.
        /// </summary>
        public static MatchHistorySummary GetSummary()
        {
            var summary = new MatchHistorySummary();
            if (HistoryData?.Records == null) return summary;

            foreach (var record in HistoryData.Records)
            {
                summary.TotalMatches++;
                switch (record.EndType)
                {
                    case MatchEndType.Clear: summary.TotalClears++; break;
                    case MatchEndType.Death: summary.TotalDeaths++; break;
                    case MatchEndType.Tower: summary.TotalTower++; break;
                    case MatchEndType.Endless: summary.TotalEndless++; break;
                }
                summary.TotalKills += record.RoundKills;
                // Play time sums each record's TotalTime. For Death records this is the GameTimer
                // value rather than a battle snapshot.
                summary.TotalPlayTime += record.TotalTime;
            }
            return summary;
        }

        #endregion
    }
}
