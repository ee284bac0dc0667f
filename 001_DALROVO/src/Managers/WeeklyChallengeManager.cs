/*
 * Runs the weekly challenge from a singleton scene object. On Start it loads deferred configs,
 * then finds the current UTC cycle from the server clock. It hashes the cycle's leaderboard name
 * and a salt into a seed, and from that seed builds the week's rule set and tower plan before
 * marking itself ready. A run moves from BeginRun or BeginTowerRun through ApplyRules to
 * CompleteRun or a reset. RemoveRules undoes bans, granted abilities and a class override.
 * Asynchronous rule loads are tied to a version counter that removal and destruction bump, so a
 * stale load discards its results, and loaded ability handles stay owned by the manager until
 * removal.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Cysharp.Threading.Tasks;
using MoreMountains.Feedbacks;
using DALROVO.CoreSystem;
using DALROVO.POBUtilities;
using DALROVO.UI;
using UnityEngine;
using UnityEngine.Events;
using TALVOLIX;
using DALROVO.Utilities.BlueprintV2;

namespace DALROVO.Managers
{
    public class WeeklyChallengeManager : MonoSingleton<WeeklyChallengeManager>
    {
        /// <summary>
        /// Read from the config singleton on every access, so it is null until deferred startup
        /// configs load or when none exists; Start checks it before initializing.
        /// </summary>
        public WeeklyChallengeConfig Config => ConfigInitSingleton<WeeklyChallengeConfig>.Current;

        public bool IsReady => _state == State.Ready;
        public bool HasActiveRun => _runActive;
        public bool HasCompletedRun => _runCompleted;
        /// <summary>
        /// Set to Tower by BeginTowerRun and ReturnToTowerLobby, to Standard by a full reset, and
        /// to anything by SelectTrack.
        /// </summary>
        public WeeklyChallengeTrackType CurrentTrack { get; private set; }
        public WeeklyTowerChallengePlan TowerPlan { get; private set; }
        /// <summary>
        /// Null when the plan built; otherwise holds the missing-config text or the builder's
        /// exception message from DeriveTowerPlan.
        /// </summary>
        public string TowerPlanError { get; private set; }

        public string LeaderboardName { get; private set; }
        /// <summary>
        /// Stays MinValue until ComputeCycle runs, so CycleEndUtc is then MinValue plus a few days
        /// and any real trusted time falls outside the cycle window.
        /// </summary>
        public DateTime CycleStartUtc { get; private set; } = DateTime.MinValue;
        /// <summary>
        /// Never zero: ComputeStableSeed and DebugRerollRules both map zero to one.
        /// </summary>
        public uint CycleSeed { get; private set; }

        /// <summary>Resolved member snapshot for the current UTC week.</summary>
        public SelectedWeeklyRuleSet SelectedRuleSet { get; private set; }

        public CompetitiveRulesetManifest RulesetManifest { get; private set; }
        /// <summary>
        /// MatchesCurrentWeek compares saved seed strings against this encoded form of CycleSeed.
        /// </summary>
        public string WeeklySeedString => TALVOLIXSeedUtility.Encode(CycleSeed, true);
        /// <summary>
        /// Resolved from SelectedRuleSet; ApplyRules works from this list and
        /// TryRestoreSelectedRuleSet refills it.
        /// </summary>
        public List<WeeklyChallengeRule> ActiveRules { get; private set; } = new();
        /// <summary>
        /// Holds one config slot per distinct slot index in the selected entries, in order of first
        /// appearance.
        /// </summary>
        public List<RuleSlot> ActiveSlots { get; private set; } = new();

        public DateTime CycleEndUtc
        {
            get
            {
                var start = CycleStartUtc;
                // CycleDays is clamped to at least 1, with 7 used when there is no config. With a
                // 7-day cycle, the end is exactly seven days after the start and is exclusive in
                // the begin checks.
                return start.AddDays(Math.Max(1, Config != null ? Config.CycleDays : 7));
            }
        }

        /// <summary>
        /// Not clamped, so it goes negative once the cycle has ended.
        /// </summary>
        public TimeSpan TimeRemaining => CycleEndUtc - DateTime.UtcNow;

        /// <summary>
        /// These sets may hold values while no run is active; the IsXBanned methods also require an
        /// active run.
        /// </summary>
        public IReadOnlyCollection<WeaponSeries> ActiveWeaponBans => _activeWeaponBans;
        public IReadOnlyCollection<ItemSeries> ActiveCardBans => _activeCardBans;

        // ── State ─────────────────────────────────────────────────────────────

        private enum State { Init, FetchingDate, Ready }
        /// <summary>
        /// Moves Init to FetchingDate to Ready in InitializeAsync; the startup failure paths and
        /// DebugRerollRules set Ready directly.
        /// </summary>
        private State _state = State.Init;
        private readonly HashSet<WeaponSeries> _activeWeaponBans = new();
        private readonly HashSet<ItemSeries> _activeCardBans = new();
        /// <summary>
        /// Abilities granted through AddAbilityEvent, kept so RemoveRules can send a matching
        /// RemoveAbilityEvent for each.
        /// </summary>
        private readonly List<POBItemDataSO> _appliedAbilities = new();
        /// <summary>
        /// Addressables handles of the granted abilities, owned here while rules are applied and
        /// released by RemoveRules and OnDestroy.
        /// </summary>
        private readonly List<UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<POBItemDataSO>> _loadedAbilityHandles
            = new();
        private bool _runActive;
        private bool _runCompleted;
        /// <summary>
        /// Set by DebugRerollRules and cleared by InitializeAsync; while set, completion skips the
        /// achievement and the score upload.
        /// </summary>
        private bool _debugRuleSetActive;
        /// <summary>
        /// Invoked at the end of Start, on the failure paths as well as after InitializeAsync.
        /// </summary>
        public UnityEvent OnReady;
        /// <summary>
        /// -1 is the reset value written at every run boundary; only CompleteRun stores a real
        /// score.
        /// </summary>
        private int _lastSubmittedScore = -1;
        /// <summary>
        /// Makes applying idempotent: a second apply returns true without work until RemoveRules
        /// clears it.
        /// </summary>
        private bool _rulesApplied;
        /// <summary>
        /// Each apply takes a fresh value, and RemoveRules and OnDestroy increment it. A prepare
        /// still awaiting a load then sees a mismatch and abandons its results.
        /// </summary>
        private int _rulesVersion;

        // ── Lifecycle ─────────────────────────────────────────────────────────

        private async Cysharp.Threading.Tasks.UniTaskVoid Start()
        {
            // Registered before the first await, so a restart during config loading still resets
            // run state; OnDestroy unregisters it.
            BaseEvent<RestartGameEvent>.Register(HandleRestartGame);

            try
            {
                await POBAssets.LoadDeferredStartupConfigsAsync();
            }
            catch (Exception ex)
            {
                Debug.LogError($"[WeeklyChallenge] Deferred config load failed: {ex.Message}");
                // Marks the manager ready even on failure so OnReady listeners are released.
                // CycleStartUtc stays MinValue and no rule set exists, so the begin checks later
                // reject any run.
                _state = State.Ready;
                OnReady?.Invoke();
                return;
            }

            if (Config == null)
            {
                Debug.LogWarning("[WeeklyChallenge] Config is missing.");
                _state = State.Ready;
                OnReady?.Invoke();
                return;
            }

            // Readiness and OnReady come from inside InitializeAsync, after the leaderboard setup
            // has been awaited.
            await InitializeAsync();
        }

        private void OnDestroy()
        {
            // Bumping the version makes any PrepareRulesAsync still in flight return false after
            // its next await, and that apply's finally block then releases its own handles.
            _rulesVersion++;
            BaseEvent<RestartGameEvent>.Unregister(HandleRestartGame);
            ReleaseLoadedAbilityHandles();
        }

        /// <summary>
        /// Only flips flags; rules are applied afterwards through ApplyRules, which refuses to run
        /// while _runActive is false.
        /// </summary>
        public void BeginRun()
        {
            _runActive = true;
            _runCompleted = false;
            _lastSubmittedScore = -1;
        }

        public void SelectTrack(WeeklyChallengeTrackType track)
        {
            CurrentTrack = track;
        }

        /// <summary>
        /// Uses the half-open window from CycleStartUtc up to CycleEndUtc on the trusted time
        /// converted to UTC, so a time exactly at the cycle end is already outside.
        /// </summary>
        public bool CanBeginTowerChallenge(DateTime trustedUtc, out WeeklyBeginRunError error)
        {
            if (!IsReady) { error = WeeklyBeginRunError.NotReady; return false; }
            if (Config?.TowerChallenge == null) { error = WeeklyBeginRunError.MissingConfig; return false; }
            var cycleEndUtc = CycleEndUtc;
            var trustedCycleUtc = trustedUtc.ToUniversalTime();
            if (trustedCycleUtc < CycleStartUtc || trustedCycleUtc >= cycleEndUtc)
            { error = WeeklyBeginRunError.OutsideCurrentCycle; return false; }
            // The plan's validation reason is discarded; any failure maps to TowerPlanInvalid.
            if (TowerPlan == null || !TowerPlan.Validate(out _)) { error = WeeklyBeginRunError.TowerPlanInvalid; return false; }
            error = WeeklyBeginRunError.None;
            return true;
        }

        public void BeginTowerRun()
        {
            // Removes any rules still applied before the track switch, so Standard-track bans and
            // abilities do not carry into the tower run.
            RemoveRules(Player.Instance?.Core);
            CurrentTrack = WeeklyChallengeTrackType.Tower;
            BeginRun();
        }

        /// <summary>
        /// Marks the tower run complete without unlocking an achievement or uploading a score.
        /// </summary>
        public void CompleteTowerRun()
        {
            RemoveRules(Player.Instance?.Core);
            _runActive = false;
            _runCompleted = true;
            _lastSubmittedScore = -1;
        }

        /// <summary>
        /// Keeps the Tower track but clears both run flags, leaving the player at the lobby with no
        /// run active or completed.
        /// </summary>
        public void ReturnToTowerLobby()
        {
            RemoveRules(Player.Instance?.Core);
            CurrentTrack = WeeklyChallengeTrackType.Tower;
            _runActive = false;
            _runCompleted = false;
            _lastSubmittedScore = -1;
        }

        /// <summary>
        /// Checks run in a fixed order and the first failure decides the error: readiness, config,
        /// activation time, current cycle, rule set, then manifest content revision.
        /// </summary>
        public bool CanBeginRun(DateTime trustedUtc, out WeeklyBeginRunError error)
        {
            if (!IsReady)
            {
                error = WeeklyBeginRunError.NotReady;
                return false;
            }

            if (Config == null)
            {
                error = WeeklyBeginRunError.MissingConfig;
                return false;
            }

            // The activation string is read as UTC when it has no zone. A missing or unparsable
            // value also yields BeforeActivation, so it blocks every run.
            if (!DateTime.TryParse(Config.BP2ActivationUtc, CultureInfo.InvariantCulture,
                    DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var activationUtc)
                || trustedUtc.ToUniversalTime() < activationUtc)
            {
                error = WeeklyBeginRunError.BeforeActivation;
                return false;
            }

            // The shared Begin button can remain open across UTC midnight. Validate
            // the trusted clock read now, not the week captured by Start().
            var trustedNowUtc = trustedUtc.ToUniversalTime();
            if (trustedNowUtc < CycleStartUtc || trustedNowUtc >= CycleEndUtc)
            {
                error = WeeklyBeginRunError.OutsideCurrentCycle;
                return false;
            }

            if (SelectedRuleSet == null || SelectedRuleSet.Entries.Count == 0)
            {
                error = WeeklyBeginRunError.RuleSetInvalid;
                return false;
            }

            // Refreshes RulesetManifest as a side effect, even when the checks below then fail.
            RulesetManifest = CompetitiveRulesetManifest.ForWeekly(Config);
            if (LevelConfig.Current == null || EndlessConfig.Current == null)
            {
                error = WeeklyBeginRunError.ManifestInvalid;
                return false;
            }

            // Level config, endless config and the selected rules are built into a snapshot and
            // hashed into a content revision that the manifest must accept.
            var snapshot = BlueprintContentSnapshotBuilder.Build(LevelConfig.Current, EndlessConfig.Current, SelectedRuleSet);
            var contentRevision = BlueprintFingerprint.ComputeContentRevision(snapshot);
            if (!RulesetManifest.ValidateContentRevision(contentRevision, out _))
            {
                error = WeeklyBeginRunError.ManifestInvalid;
                return false;
            }

            error = WeeklyBeginRunError.None;
            return true;
        }

        /// <summary>
        /// Marks a run active again without checking the cycle window. It reapplies the current
        /// rules with includeLoadout false, so the start weapon, cards and class are not handed out
        /// again.
        /// </summary>
        public void RestoreRunState()
        {
            if (!IsReady || Config == null)
                return;

            _runActive = true;
            _runCompleted = false;
            _lastSubmittedScore = -1;

            if (Player.Instance?.Core != null)
            {
                // Difficulty is set synchronously here because ApplyRules runs unawaited and only
                // commits after its asset loads finish.
                var fixedDiffRule = ActiveRules.Find(r => r.RuleType == WeeklyChallengeRuleType.FixedDifficulty);
                if (fixedDiffRule != null)
                    DifficultyPanel.CurrentDifficultyType = fixedDiffRule.FixedDifficulty;

                ApplyRules(Player.Instance.Core, false);
            }
        }

        /// <summary>
        /// Marks a valid run complete and uploads its score once.
        /// </summary>
        public void CompleteRun(int score)
        {
            // The guard makes repeat calls no-ops, and _runCompleted is set before the upload
            // starts, so one run uploads at most once.
            if (!_runActive || _runCompleted)
                return;

            _runCompleted = true;
            if (_debugRuleSetActive)
            {
                Debug.LogWarning("[WeeklyChallenge] Debug rule run completed; achievement and leaderboard upload skipped.");
            }
            else
            {
                POBAchievements.Unlock(SpecialAchievementType.WeeklyComplete);
                _lastSubmittedScore = score;
                // Runs unawaited; UploadScore logs its own failures.
                UploadScore(score).Forget();
            }

            // Removal does not wait for the upload; the upload reads the frozen run context, not
            // the rules.
            RemoveRules(Player.Instance?.Core);
        }

        public void ResetRunState()
        {
            ResetRunState(true);
        }

        /// <summary>
        /// resetTrack false keeps the Tower track, which HandleRestartGame uses when a tower run is
        /// returning to the lobby.
        /// </summary>
        private void ResetRunState(bool resetTrack)
        {
            RemoveRules(Player.Instance?.Core);
            _runActive = false;
            _runCompleted = false;
            _lastSubmittedScore = -1;

            if (resetTrack)
                CurrentTrack = WeeklyChallengeTrackType.Standard;
        }

        public bool MatchesCurrentWeek(string seedString)
        {
            if (!IsReady || string.IsNullOrEmpty(seedString))
                return false;

            // Ordinal comparison, so case and culture differences count as another week.
            return string.Equals(seedString, WeeklySeedString, StringComparison.Ordinal);
        }

        public bool IsWeaponSeriesBanned(WeaponSeries series)
        {
            return _runActive && _activeWeaponBans.Contains(series);
        }

        public bool IsCardSeriesBanned(ItemSeries series)
        {
            return _runActive && _activeCardBans.Contains(series);
        }

        /// <summary>
        /// Accepts the saved set only when its content equals this week's selection. It then adopts
        /// the saved instance and rebuilds ActiveRules from it, and any exception returns false.
        /// </summary>
        public bool TryRestoreSelectedRuleSet(SelectedWeeklyRuleSet saved)
        {
            if (!IsReady || Config == null || saved == null || SelectedRuleSet == null ||
                !SelectedWeeklyRuleSet.ContentEquals(saved, SelectedRuleSet))
            {
                return false;
            }

            try
            {
                ActiveRules.Clear();
                ActiveRules.AddRange(SelectedWeeklyRuleSetBuilder.ResolveRules(Config, saved));
                SelectedRuleSet = saved;
                return true;
            }
            catch { return false; }
        }

        /// <summary>
        /// The first MaxStepsOverride rule with a positive value wins, in ActiveRules order; for
        /// example, overrides of 0 then 40 give 40. With none, the limit is 99.
        /// </summary>
        public int GetEffectiveMaxSteps()
        {
            foreach (var rule in ActiveRules)
            {
                if (rule.RuleType == WeeklyChallengeRuleType.MaxStepsOverride && rule.OverrideMaxSteps > 0)
                    return rule.OverrideMaxSteps;
            }

            return 99;
        }

        public void ApplyRules(CoreSystem.Core core, bool includeLoadout = true)
        {
            // The success flag is dropped, so a caller that needs the outcome must await
            // ApplyRuleSetAsync through another entry point.
            ApplyRulesAsync(core, includeLoadout).Forget();
        }

        public async Cysharp.Threading.Tasks.UniTask ApplyRulesAsync(CoreSystem.Core core, bool includeLoadout = true)
            => await ApplyRuleSetAsync(core, ActiveRules, includeLoadout, false);

        /// <summary>
        /// Returns false without touching state unless the track is Tower. Tower rules come from
        /// the caller, and every additional ability must load or nothing is applied.
        /// </summary>
        public Cysharp.Threading.Tasks.UniTask<bool> ApplyTowerRulesAsync(
            CoreSystem.Core core, IReadOnlyList<WeeklyChallengeRule> rules)
            => CurrentTrack == WeeklyChallengeTrackType.Tower
                ? ApplyRuleSetAsync(core, rules, true, true)
                : Cysharp.Threading.Tasks.UniTask.FromResult(false);

        /// <summary>
        /// Needs a non-null core and an active run. Once rules are applied it returns true
        /// immediately, even for a different rule list.
        /// </summary>
        private async Cysharp.Threading.Tasks.UniTask<bool> ApplyRuleSetAsync(
            CoreSystem.Core core, IReadOnlyList<WeeklyChallengeRule> rules, bool includeLoadout, bool requireAllAdditionalAbilities)
        {
            if (core == null)
                return false;

            if (!_runActive)
            {
                Debug.LogWarning("[WeeklyChallenge] ApplyRules called before BeginRun() – ignored.");
                return false;
            }

            if (_rulesApplied)
                return true;

            // Taking a new version also invalidates any earlier apply that is still loading.
            int version = ++_rulesVersion;
            var preparedRules = new PreparedRuleSet();
            try
            {
                if (!await PrepareRulesAsync(preparedRules, version, includeLoadout, rules, requireAllAdditionalAbilities))
                    return false;
                // PrepareRulesAsync can return true before a removal bumps the version, so this is
                // checked again before committing.
                if (version != _rulesVersion)
                    return false;

                // Handles move to the manager before committing, and the flag stops the finally
                // block from releasing assets that are now in use.
                _loadedAbilityHandles.AddRange(preparedRules.Handles);
                preparedRules.HandlesTransferred = true;
                CommitPreparedRules(core, includeLoadout, preparedRules);

                _rulesApplied = true;
                return true;
            }
            finally
            {
                // On an early return, a stale version or an exception, the handles loaded for this
                // attempt are released here.
                if (!preparedRules.HandlesTransferred)
                    preparedRules.ReleaseHandles();
            }
        }

        private async Cysharp.Threading.Tasks.UniTask<bool> PrepareRulesAsync(
            PreparedRuleSet preparedRules,
            int version,
            bool includeLoadout,
            IReadOnlyList<WeeklyChallengeRule> sourceRules,
            bool requireAllAdditionalAbilities)
        {
            // Null rules are skipped, and a null source counts as empty, which prepares nothing
            // and returns true.
            var rules = sourceRules?.Where(value => value != null).ToList() ?? new List<WeeklyChallengeRule>();
            foreach (var rule in rules)
            {
                var prepared = new PreparedRule { Rule = rule };
                preparedRules.Rules.Add(prepared);
                if (includeLoadout && rule.RuleType == WeeklyChallengeRuleType.FixedStartWeapon)
                {
                    prepared.StartWeapon = await ResolveStartWeaponAsync(rule);
                    if (version != _rulesVersion)
                        return false;
                }

                // Abilities load one at a time, and a null reference list counts as empty.
                foreach (var reference in rule.AdditionalAbilityReferences ?? new())
                {
                    var ability = await TryLoadAdditionalAbilityAsync(reference, preparedRules);
                    if (version != _rulesVersion)
                        return false;
                    // A failed load returns null and is skipped, unless every ability is required;
                    // then the whole prepare fails and the caller's finally releases what already
                    // loaded.
                    if (ability)
                        prepared.AdditionalAbilities.Add(ability);
                    else if (requireAllAdditionalAbilities)
                        return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Runs without awaits, so nothing can change the version mid-commit. Bans from several
        /// rules accumulate in the sets, where duplicates collapse.
        /// </summary>
        private void CommitPreparedRules(CoreSystem.Core core, bool includeLoadout, PreparedRuleSet preparedRules)
        {
            foreach (var prepared in preparedRules.Rules)
            {
                var rule = prepared.Rule;
                switch (rule.RuleType)
                {
                    case WeeklyChallengeRuleType.WeaponBan:
                        // AllowOnly inverts the list: every enum value not listed is banned. For
                        // example, listing A in an enum of A, B and C bans B and C.
                        if (rule.WeaponBanMode == BanMode.AllowOnly)
                        {
                            var allowed = new HashSet<WeaponSeries>(rule.BannedWeaponSeries);
                            foreach (WeaponSeries value in Enum.GetValues(typeof(WeaponSeries)))
                                if (!allowed.Contains(value)) _activeWeaponBans.Add(value);
                        }
                        else foreach (var series in rule.BannedWeaponSeries) _activeWeaponBans.Add(series);
                        break;
                    case WeeklyChallengeRuleType.CardBan:
                        if (rule.CardBanMode == BanMode.AllowOnly)
                        {
                            var allowed = new HashSet<ItemSeries>(rule.BannedCardSeries);
                            foreach (ItemSeries value in Enum.GetValues(typeof(ItemSeries)))
                                if (!allowed.Contains(value)) _activeCardBans.Add(value);
                        }
                        else foreach (var series in rule.BannedCardSeries) _activeCardBans.Add(series);
                        break;
                    case WeeklyChallengeRuleType.FixedStartWeapon:
                        // Only a start weapon that actually loaded replaces the loadout; a blank
                        // or unknown id leaves the current weapons alone.
                        if (includeLoadout && prepared.StartWeapon) ApplyStartWeapon(core, prepared.StartWeapon);
                        break;
                    case WeeklyChallengeRuleType.FixedStartCards:
                        // Start cards replace the inventory only if at least one id resolved to a
                        // card.
                        if (includeLoadout && TryResolveStartCards(rule, out var cards))
                            ApplyStartCards(core, cards);
                        break;
                    case WeeklyChallengeRuleType.FixedStartClass:
                        if (includeLoadout) ApplyStartClass(core, rule.FixedClassType, rule.FixedClassTier);
                        break;
                    case WeeklyChallengeRuleType.FixedDifficulty:
                        // Unlike the loadout rules, difficulty applies even when includeLoadout is
                        // false.
                        DifficultyPanel.CurrentDifficultyType = rule.FixedDifficulty;
                        break;
                }

                // Each granted ability is recorded so RemoveRules removes exactly these and no
                // others.
                foreach (var ability in prepared.AdditionalAbilities)
                {
                    SubjectEvent<AddAbilityEvent, CoreSystem.Core, POBItemDataSO>.Trigger(core, ability);
                    _appliedAbilities.Add(ability);
                }
            }
        }

        /// <summary>
        /// The version is bumped even when no rules were applied, so an apply still loading is
        /// cancelled as well.
        /// </summary>
        public void RemoveRules(CoreSystem.Core core)
        {
            // Invalidate any pending apply so a late load cannot add rules after removal.
            _rulesVersion++;
            if (!_rulesApplied)
                return;

            // With a null core, the removal events and class restore are skipped, but the
            // bookkeeping below is still cleared.
            if (core != null)
            {
                foreach (var ability in _appliedAbilities)
                    if (ability) SubjectEvent<RemoveAbilityEvent, CoreSystem.Core, POBItemDataSO>.Trigger(core, ability);

                // Restores the class type and tier that ApplyStartClass captured before overriding
                // them.
                if (_classOverridden && Player.Instance != null)
                {
                    var save = Player.Instance.CurrentClassSaveData;
                    save.SetData(_savedClassType, _savedClassTier);
                    SubjectEvent<PlayerInitClassEvent, CoreSystem.Core, ClassSaveData>.Trigger(core, save);
                }
            }

            _appliedAbilities.Clear();
            ReleaseLoadedAbilityHandles();
            _activeWeaponBans.Clear();
            _activeCardBans.Clear();
            _classOverridden = false;
            _rulesApplied = false;
        }

        // ── Leaderboard ───────────────────────────────────────────────────────

        public static int ToLeaderboardScore(float battleTimeSeconds)
        {
            // Converts seconds to centiseconds, rounding and clamping negatives to 0; for example,
            // 12.34 s gives 1234.
            return Mathf.Max(0, Mathf.RoundToInt(battleTimeSeconds * 100f));
        }

        public static string FormatScore(int centiseconds)
        {
            // Decimal keeps the division exact. For example, 1234 gives 12.34 and shows as
            // "12.3s", while 1235 gives 12.35 and rounds away from zero to "12.4s". Negative input
            // shows as "0.0s".
            decimal secs = Math.Max(0, centiseconds) / 100m;
            return Math.Round(secs, 1, MidpointRounding.AwayFromZero).ToString("F1", CultureInfo.InvariantCulture) + "s";
        }

        // ── Private helpers ───────────────────────────────────────────────────

        private bool _classOverridden;
        /// <summary>
        /// Holds the class in effect before the override; only meaningful while _classOverridden is
        /// true.
        /// </summary>
        private PlayerClassType _savedClassType;
        private ClassTier _savedClassTier;

        /// <summary>
        /// Returns null without loading for a null rule or a blank id, and logs when the id does
        /// not resolve.
        /// </summary>
        private static async Cysharp.Threading.Tasks.UniTask<DALROVO.Weapons.WeaponDataSO> ResolveStartWeaponAsync(WeeklyChallengeRule rule)
        {
            string weaponId = rule?.StartWeaponId;
            if (string.IsNullOrWhiteSpace(weaponId))
                return null;

            var asset = await WeaponDataProvider.LoadWeaponAsync(weaponId);
            if (!asset)
            {
                Debug.LogWarning($"[WeeklyChallenge] Start weapon id is not registered in WeaponCatalog: {weaponId}");
                return null;
            }

            return asset;
        }

        private static void ApplyStartWeapon(CoreSystem.Core core, DALROVO.Weapons.WeaponDataSO weaponData)
        {
            // Existing weapons are removed first so the start weapon is the only one held.
            SubjectEvent<RemoveAllWeaponEvent, CoreSystem.Core>.Trigger(core);
            var status = new WeaponStatus();
            status.SetData(weaponData);
            SubjectEvent<AddWeaponEvent, CoreSystem.Core, WeaponStatus>.Trigger(core, status);
        }

        private static void ApplyStartCards(CoreSystem.Core core, IEnumerable<CardDataSO> cards)
        {
            var inventory = core.GetCoreComponent<PlayerInventory>();
            if (inventory?.CardInventory == null)
                return;

            // Copied to a list first so the removal events do not change the collection while it
            // is being walked.
            foreach (var card in inventory.CardInventory.CardStatus.Values.SelectMany(status => status.CardsData)
                         .Where(card => card != null).ToList())
            {
                SubjectEvent<RemoveCardEvent, CoreSystem.Core, CardMutationContext>.Trigger(core, (CardMutationContext)card);
            }

            foreach (var card in cards)
            {
                if (card != null)
                    SubjectEvent<AddCardEvent, CoreSystem.Core, CardMutationContext>.Trigger(core, (CardMutationContext)card);
            }
        }

        /// <summary>
        /// Returns false when there are no ids, the card catalog is empty, or no id resolves. Blank
        /// and unknown ids are skipped, and duplicate ids add the card again.
        /// </summary>
        private static bool TryResolveStartCards(WeeklyChallengeRule rule, out List<CardDataSO> cards)
        {
            cards = new List<CardDataSO>();
            if (rule?.StartCardIds == null || rule.StartCardIds.Count == 0)
                return false;
            if (!CardDataProvider.GetAllCards().Any())
            {
                Debug.LogWarning("[WeeklyChallenge] Card catalog is not initialized for fixed start cards.");
                return false;
            }

            foreach (var id in rule.StartCardIds)
            {
                if (string.IsNullOrWhiteSpace(id))
                    continue;
                if (!CardDataProvider.TryGetCard(id, out var card) || !card)
                {
                    Debug.LogWarning($"[WeeklyChallenge] Start card id is not registered in the card catalog: {id}");
                    continue;
                }
                cards.Add(card);
            }

            return cards.Count > 0;
        }

        /// <summary>
        /// Returns null for a missing or invalid reference. A loaded handle joins preparedRules
        /// only on success, and every failure path releases its own handle.
        /// </summary>
        private static async Cysharp.Threading.Tasks.UniTask<POBItemDataSO> TryLoadAdditionalAbilityAsync(
            UnityEngine.AddressableAssets.AssetReferenceT<POBItemDataSO> abilityReference, PreparedRuleSet preparedRules)
        {
            if (abilityReference == null || !abilityReference.RuntimeKeyIsValid())
                return null;

            var handle = default(UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<POBItemDataSO>);
            POBItemDataSO ability;
            try
            {
                handle = abilityReference.LoadAssetAsync<POBItemDataSO>();
                ability = await handle.ToUniTask();
            }
            catch (Exception ex)
            {
                // If LoadAssetAsync itself threw, the handle is still default, and IsValid keeps
                // it from being released.
                if (handle.IsValid())
                    UnityEngine.AddressableAssets.Addressables.Release(handle);
                Debug.LogWarning($"[WeeklyChallenge] Failed to load additional ability '{abilityReference.AssetGUID}': {ex.Message}");
                return null;
            }

            // A handle that finished without success, or gave a null asset, is released and
            // counted as a failed load.
            if (handle.Status != UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationStatus.Succeeded || !ability)
            {
                if (handle.IsValid())
                    UnityEngine.AddressableAssets.Addressables.Release(handle);
                Debug.LogWarning($"[WeeklyChallenge] Additional ability reference is not registered or failed to load: {abilityReference.AssetGUID}");
                return null;
            }
            preparedRules.Handles.Add(handle);
            return ability;
        }

        /// <summary>
        /// Releases only the handles the manager owns; staged handles belong to their
        /// PreparedRuleSet until transferred.
        /// </summary>
        private void ReleaseLoadedAbilityHandles()
        {
            foreach (var handle in _loadedAbilityHandles)
                if (handle.IsValid()) UnityEngine.AddressableAssets.Addressables.Release(handle);
            _loadedAbilityHandles.Clear();
        }

        /// <summary>
        /// Staging for one rule: the loaded start weapon and abilities, committed only if the whole
        /// prepare stays current.
        /// </summary>
        private sealed class PreparedRule
        {
            public WeeklyChallengeRule Rule;
            public DALROVO.Weapons.WeaponDataSO StartWeapon;
            public readonly List<POBItemDataSO> AdditionalAbilities = new();
        }

        /// <summary>
        /// Collects every handle loaded during one apply; HandlesTransferred records whether the
        /// manager took ownership of them.
        /// </summary>
        private sealed class PreparedRuleSet
        {
            public readonly List<PreparedRule> Rules = new();
            public readonly List<UnityEngine.ResourceManagement.AsyncOperations.AsyncOperationHandle<POBItemDataSO>> Handles = new();
            public bool HandlesTransferred;

            public void ReleaseHandles()
            {
                foreach (var handle in Handles)
                    if (handle.IsValid()) UnityEngine.AddressableAssets.Addressables.Release(handle);
                Handles.Clear();
            }
        }

        /// <summary>
        /// Captures the current class before changing it, so RemoveRules can restore it through the
        /// same init event. Nothing happens without a Player instance.
        /// </summary>
        private void ApplyStartClass(CoreSystem.Core core, PlayerClassType classType, ClassTier classTier)
        {
            var player = Player.Instance;
            if (player == null) return;

            _savedClassType = player.CurrentClassType;
            _savedClassTier = player.CurrentClassSaveData.Tier;
            _classOverridden = true;

            var classData = player.CurrentClassSaveData;
            classData.SetData(classType, classTier);
            SubjectEvent<PlayerInitClassEvent, CoreSystem.Core, ClassSaveData>.Trigger(core, classData);
        }

        /// <summary>
        /// Checks the debug flag and readiness again because it is public. The board key comes from
        /// the frozen run context descriptor rather than from LeaderboardName.
        /// </summary>
        public async Cysharp.Threading.Tasks.UniTask UploadScore(int score)
        {
            if (_debugRuleSetActive)
            {
                Debug.LogWarning("[WeeklyChallenge] Debug rule score upload skipped.");
                return;
            }

            if (!IsReady)
            {
                Debug.LogWarning("[WeeklyChallenge] Not ready.");
                return;
            }

            if (!CompetitiveRunContext.TryGetCurrentUpload(CompetitiveMode.Weekly, out var descriptor, out var rejection))
            {
                Debug.LogWarning($"[WeeklyChallenge] Upload rejected by frozen run context: {rejection}");
                return;
            }

            try
            {
                await PlatformServiceFactory.Instance.UploadWeeklyChallengeScoreAsync(descriptor.BoardKey, score);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[WeeklyChallenge] Upload failed: {ex.Message}");
            }
        }

        /// <summary>
        /// Order matters: the cycle sets the seed, the rules come from the seed, and the tower plan
        /// uses the seed and the cycle start. Server time falls back to local UTC, and a
        /// leaderboard setup failure is only logged before the manager goes ready.
        /// </summary>
        private async Cysharp.Threading.Tasks.UniTask InitializeAsync()
        {
            _state = State.FetchingDate;
            _debugRuleSetActive = false;
            var utcNow = PlatformServiceFactory.Instance.GetServerUtcNowOrFallback(DateTime.UtcNow);
            ComputeCycle(utcNow);
            DeriveActiveRules();
            DeriveTowerPlan();

            try
            {
                await PlatformServiceFactory.Instance.EnsureWeeklyLeaderboardAsync(LeaderboardName);
            }
            catch (Exception ex)
            {
                Debug.LogError($"[WeeklyChallenge] Leaderboard initialization failed: {ex.Message}");
            }

            _state = State.Ready;
            OnReady?.Invoke();
        }

        /// <summary>
        /// Places the anchor at the given UTC hour on the configured date. A missing or malformed
        /// date falls back to 1 January 1970 at that hour.
        /// </summary>
        private DateTime ParseAnchor(int cycleStartHourUtc)
        {
            if (!string.IsNullOrEmpty(Config?.CycleAnchorDate))
            {
                if (DateTime.TryParseExact(
                        Config.CycleAnchorDate, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var anchorDate))
                {
                    return new DateTime(anchorDate.Year, anchorDate.Month, anchorDate.Day,
                        cycleStartHourUtc, 0, 0, DateTimeKind.Utc);
                }
            }

            return new DateTime(1970, 1, 1, cycleStartHourUtc, 0, 0, DateTimeKind.Utc);
        }

        /// <summary>
        /// Snaps now to whole cycles since the anchor. With 7-day cycles and now 10.5 days past the
        /// anchor, floor(1.5) is 1 and the start is the anchor plus 7 days. Before the anchor, the
        /// start is the anchor itself, which lies in the future.
        /// </summary>
        private void ComputeCycle(DateTime utcNow)
        {
            var cycleDays = Math.Max(1, Config != null ? Config.CycleDays : 7);
            var cycleStartHourUtc = Config != null ? Mathf.Clamp(Config.CycleStartHourUTC, 0, 23) : 0;

            var saltSource = string.IsNullOrWhiteSpace(Config?.PrivateSalt)
                ? "POB_WEEKLY_V1"
                : Config.PrivateSalt;

            var anchor = ParseAnchor(cycleStartHourUtc);
            if (utcNow < anchor)
            {
                CycleStartUtc = anchor;
            }
            else
            {
                var elapsedDays = (utcNow - anchor).TotalDays;
                var completedSlots = (int)Math.Floor(elapsedDays / cycleDays);
                CycleStartUtc = anchor.AddDays(completedSlots * cycleDays);
            }

            LeaderboardName = LeaderboardNameBuilder.Weekly(CycleStartUtc, Config.BoardRevision, Config.ProfileVersion);
            // The seed depends on the cycle start, board revision, profile version and salt, so
            // changing any of them gives a different rule set.
            var seedSource = $"{LeaderboardName}|{saltSource}";
            CycleSeed = ComputeStableSeed(seedSource);
        }

        /// <summary>
        /// Hashes UTF-16 code units with xor-then-multiply under unchecked wrap-around. The result
        /// is stable across runs and platforms, unlike string.GetHashCode. Null hashes the same as
        /// an empty string.
        /// </summary>
        internal static uint ComputeStableSeed(string source)
        {
            unchecked
            {
                uint hash = 2166136261u;
                var value = source ?? string.Empty;
                for (int i = 0; i < value.Length; i++)
                {
                    hash ^= value[i];
                    hash *= 16777619u;
                }

                // Avoid a zero seed.
                return hash == 0 ? 1u : hash;
            }
        }

        /// <summary>
        /// Lists cycles newest first, starting with the current one. It stops before the anchor or
        /// at cycles ending on or before the launch date. For example, count 3 with the current
        /// slot at 1 yields slots 1 and 0 only.
        /// </summary>
        public List<(DateTime cycleStartUtc, string boardKey)> ComputeHistoricalCycles(int count)
        {
            var cycles = new List<(DateTime cycleStartUtc, string boardKey)>();
            if (!IsReady || Config == null || count <= 0)
                return cycles;

            var cycleDays = Math.Max(1, Config.CycleDays);
            var cycleStartHourUtc = Mathf.Clamp(Config.CycleStartHourUTC, 0, 23);
            // If LaunchDate is empty or fails to parse, it stays MinValue, so there is no launch
            // cutoff.
            var launchDate = DateTime.MinValue;
            if (!string.IsNullOrEmpty(Config.LaunchDate))
            {
                if (!DateTime.TryParseExact(Config.LaunchDate, "yyyy-MM-dd", CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out launchDate))
                {
                    Debug.LogWarning($"[WeeklyChallenge] LaunchDate 格式错误: '{Config.LaunchDate}'，应为 yyyy-MM-dd");
                }
            }

            var anchor = ParseAnchor(cycleStartHourUtc);
            var elapsedDays = (CycleStartUtc - anchor).TotalDays;
            // CycleStartUtc sits on a slot boundary, so this floor gives the exact current slot; a
            // future anchor gives slot 0.
            var currentSlot = (long)Math.Floor(elapsedDays / cycleDays);

            for (int i = 0; i < count; i++)
            {
                var slot = currentSlot - i;
                if (slot < 0)
                    break;

                var cycleStart = anchor.AddDays(slot * cycleDays);
                var cycleEnd = cycleStart.AddDays(cycleDays);
                if (cycleEnd <= launchDate)
                    break;

                cycles.Add((
                    cycleStart,
                    LeaderboardNameBuilder.Weekly(cycleStart, Config.BoardRevision, Config.ProfileVersion)));
            }

            return cycles;
        }

        private void DeriveActiveRules()
        {
            // Both lists are cleared first; with no rule slots configured the method stops there,
            // and no rules apply.
            ActiveRules.Clear();
            ActiveSlots.Clear();

            if (Config?.RuleSlots == null || Config.RuleSlots.Count == 0)
                return;

            SelectedRuleSet = SelectedWeeklyRuleSetBuilder.Build(Config, CycleSeed);
            ActiveRules.AddRange(SelectedWeeklyRuleSetBuilder.ResolveRules(Config, SelectedRuleSet));
            // Adds one slot per distinct index, in order of first appearance.
            foreach (var index in SelectedRuleSet.Entries.Select(value => value.SlotIndex).Distinct()) ActiveSlots.Add(Config.RuleSlots[index]);

            RulesetManifest = CompetitiveRulesetManifest.ForWeekly(Config);
        }

        private void DeriveTowerPlan()
        {
            // Both fields are reset so a plan from an earlier seed cannot survive a rebuild;
            // builder exceptions become TowerPlanError.
            TowerPlan = null;
            TowerPlanError = null;

            if (Config?.TowerChallenge == null)
            {
                TowerPlanError = "Weekly tower config is missing.";
                return;
            }

            try
            {
                TowerPlan = WeeklyTowerChallengePlanBuilder.Build(Config.TowerChallenge, CycleSeed, CycleStartUtc);
            }
            catch (Exception ex)
            {
                TowerPlanError = ex.Message;
                Debug.LogError($"[WeeklyTower] Plan build failed: {ex.Message}");
            }
        }

        private void HandleRestartGame()
        {
            // A tower run that is returning to the lobby keeps the Tower track; any other restart
            // also resets the track to Standard.
            bool endedFromTowerVictory = CurrentTrack == WeeklyChallengeTrackType.Tower
                && WeeklyTowerChallengeRuntime.ShouldReturnToLobby;
            ResetRunState(!endedFromTowerVictory);
        }

        internal bool UsesDebugRuleSet => _debugRuleSetActive;

        /// <summary>
        /// Keeps the cycle dates and leaderboard name but replaces the seed, mapping 0 to 1, and
        /// then rebuilds the rules and tower plan. It marks debug mode so scores are not uploaded,
        /// and sets Ready without firing OnReady.
        /// </summary>
        internal void DebugRerollRules(uint seed)
        {
            // Remove applied rules before the rule set is derived again.
            RemoveRules(Player.Instance?.Core);
            CycleSeed = seed == 0 ? 1u : seed;
            DeriveActiveRules();
            DeriveTowerPlan();
            _debugRuleSetActive = true;
            _state = State.Ready;
        }
    }
}
