/*
 * Shows the end-of-run score screen. On entering, it sorts the finished run into weekly tower,
 * tower, weekly challenge finish, endless or plain clear, and builds one text block in a shared
 * StringBuilder. Building that text also uploads leaderboard scores, opens the leaderboard panel,
 * grants difficulty bonus resources, and fires achievements and analytics. OnEnter and OnExit add
 * and remove the button listeners, and capture a result snapshot and a run record that later
 * handlers reuse. For endless runs that end in player death, an owner token gates saving: restart
 * stays disabled until the settlement commits, and Update retries about once per real-time second.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DALROVO.CoreSystem;
using DALROVO.Managers;
using DALROVO.POBUtilities;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using TelnoLio.Formula;
namespace DALROVO{
    /// <summary>
    /// OnInitAsync has to run before OnEnter, because GetText writes to the label components cached
    /// there.
    /// </summary>
    public class ScorePanel : BasePanel{
        [SerializeField] TMP_Text info;
        [SerializeField] TMP_Text damageText;
        [SerializeField] Button restartButton;
        [SerializeField] Button bugReportButton;
        [SerializeField] Button copySeedButton;
        [SerializeField] Button buildDetailsButton;
        /// <summary>
        /// Labels found under each button, cached once in OnInitAsync and rewritten on every
        /// GetText call.
        /// </summary>
        private TextMeshProUGUI restartText;
        private TextMeshProUGUI bugReportText;
        private TextMeshProUGUI copySeedText;
        private TextMeshProUGUI buildDetailsText;
        /// <summary>
        /// Name of the current difficulty enum value, used as the lookup key for the difficulty
        /// name in AddDifficultyText.
        /// </summary>
        private static string difficultyType{
            get{
                return DifficultyPanel.CurrentDifficultyType.ToString();
            }
        }
        private static bool isWeeklyTower
        {
            get
            {
                return WeeklyTowerChallengeRuntime.IsWeeklyTowerRun;
            }
        }
        /// <summary>
        /// Excludes weekly tower runs, so isTower and isWeeklyTower are never both true.
        /// </summary>
        private static bool isTower{
            get{
                return !isWeeklyTower && POBSceneManager.CurrentRoomType == RoomType.RoomTower;
            }
        }
        /// <summary>
        /// True from either the run mode or the room type, so a run in Endless mode counts as
        /// endless even when it ends in another room.
        /// </summary>
        private static bool isEndless{
            get{
                return POBSceneManager.CurrentRunMode == GameRunMode.Endless || POBSceneManager.CurrentRoomType == RoomType.EndlessRoom;
            }
        }
        private static bool isFinish{
            get{
                return POBSceneManager.CurrentRoomType == RoomType.EndRoom;
            }
        }

        /// <summary>
        /// Needs both the WeeklyChallenge run mode and the EndRoom; a weekly run that ends anywhere
        /// else falls through to the other mode checks.
        /// </summary>
        private static bool isWeeklyFinish
        {
            get
            {
                return POBSceneManager.CurrentRunMode == GameRunMode.WeeklyChallenge && isFinish;
            }
        }
        /// <summary>
        /// Resolved once per OnEnter and read by GetText for times and kill count.
        /// </summary>
        BattleResultSnapshot displayResult;
        /// <summary>
        /// Built on enter and nulled on exit; HandleBuildDetails compares its reference after
        /// awaiting to tell whether the panel was left or re-entered meanwhile.
        /// </summary>
        MatchHistoryRecord inventorySnapshot;
        /// <summary>
        /// Incremented on enter, exit and pause; an async leaderboard navigation captures it and
        /// gives up if it changed.
        /// </summary>
        int leaderboardNavigationVersion;
        /// <summary>
        /// Opaque token from BeginEndlessSettlement that every settlement call is given; it is kept
        /// across showings, and a different object resets the failure alert.
        /// </summary>
        object endlessSettlementOwner;
        /// <summary>
        /// True only while an endless death settlement is shown; Update and HandleRestart check it
        /// before saving.
        /// </summary>
        bool settlementViewOpen;
        bool settlementSaved;
        bool settlementFailureShown;
        /// <summary>
        /// Real-time clock value before which Update will not retry the settlement; set one second
        /// ahead on every attempt.
        /// </summary>
        float nextSettlementRetry;
        /// <summary>
        /// Shared buffer cleared at the start of GetText; the Append helpers write into it, so they
        /// are only meaningful while GetText runs.
        /// </summary>
        readonly System.Text.StringBuilder sb = new System.Text.StringBuilder(256);
        /// <summary>
        /// EnsureBuildDetailsButton runs before the label lookup, so a button cloned at runtime
        /// also gets its label cached.
        /// </summary>
        protected override UniTask OnInitAsync(){
            restartText = restartButton.GetComponentInChildren<TextMeshProUGUI>();
            bugReportText = bugReportButton.GetComponentInChildren<TextMeshProUGUI>();
            copySeedText = copySeedButton.GetComponentInChildren<TextMeshProUGUI>();
            EnsureBuildDetailsButton();
            buildDetailsText = buildDetailsButton ? buildDetailsButton.GetComponentInChildren<TextMeshProUGUI>() : null;
            return base.OnInitAsync();
        }
        /// <summary>
        /// Order matters here. The settlement token is set before GetText because AddDifficultyText
        /// reads settlementViewOpen and endlessSettlementOwner. GetText runs before
        /// TryPersistSettlement, so any reward event it fires happens before the settlement is
        /// prepared from current resources.
        /// </summary>
        public override void OnEnter(){
            // Bumped first, so leaderboard waits started during an earlier showing are dropped.
            ++leaderboardNavigationVersion;
            base.OnEnter();
            Player player = PersistentSingleton<Player>.Instance;
            // A settlement view needs an endless run and a player whose current state is its death
            // state; any other ending skips saving here and enables restart at once.
            settlementViewOpen = isEndless && player && player.DeathState != null && player.StateMachine?.CurrentState == player.DeathState;
            if (settlementViewOpen)
            {
                // Uses the BaseShip start room from the level config, or the type's default value
                // if the config has no entry for it.
                object mask = SaveUtilities.BeginEndlessSettlement(ConfigLoadSingleton<LevelConfig>.Current.StartRooms.GetValueOrDefault(LevelType.BaseShip));
                // A new token means a new settlement, so its failure alert may show again; the
                // same token keeps an alert that was already shown suppressed.
                if (!ReferenceEquals(mask, endlessSettlementOwner))
                {
                    endlessSettlementOwner = mask;
                    settlementFailureShown = false;
                }
                // Meta rewards are flushed only while the settlement is not yet prepared, so
                // re-entering after preparation does not flush them again.
                if (!SaveUtilities.IsEndlessSettlementPrepared(endlessSettlementOwner)) EndlessUtilities.FlushMetaRewards();
            }
            displayResult = ResolveResultSnapshot();
            // The run record is captured at entry, so the build-details view shows the state at
            // that moment.
            inventorySnapshot = MatchHistoryManager.BuildCurrentRunRecord(ResolveCurrentEndType(), GameProgressManager.Killer);
            restartButton.onClick.AddListener(HandleRestart);
            bugReportButton.onClick.AddListener(HandleBugReport);
            copySeedButton.onClick.AddListener(HandleCopySeed);
            // Weekly tower runs hide the seed and build-details buttons. The build-details
            // listener is added only when that button is shown; removing an absent listener in
            // OnExit has no effect.
            copySeedButton.gameObject.SetActive(!isWeeklyTower);
            if (buildDetailsButton)
            {
                buildDetailsButton.gameObject.SetActive(!isWeeklyTower);
                if (!isWeeklyTower) buildDetailsButton.onClick.AddListener(HandleBuildDetails);
            }
            // GetText also uploads scores and grants rewards, so it is called once per OnEnter and
            // not on refresh.
            info.text = GetText();
            CheckInformation();
            // Runs without a settlement view count as saved at once; otherwise this is the first
            // attempt, and later ones come from Update or the restart button.
            settlementSaved = !settlementViewOpen || TryPersistSettlement();
            restartButton.interactable = settlementSaved;
        }
        /// <summary>
        /// Clearing settlementViewOpen stops Update retries. The version bump cancels pending
        /// leaderboard navigation, and nulling the snapshot makes an in-flight HandleBuildDetails
        /// bail out.
        /// </summary>
        public override void OnExit(){
            settlementViewOpen = false;
            ++leaderboardNavigationVersion;
            base.OnExit();
            restartButton.onClick.RemoveListener(HandleRestart);
            bugReportButton.onClick.RemoveListener(HandleBugReport);
            copySeedButton.onClick.RemoveListener(HandleCopySeed);
            if (buildDetailsButton) buildDetailsButton.onClick.RemoveListener(HandleBuildDetails);
            inventorySnapshot = null;
        }
        public override void OnPause(bool pause)
        {
            // Only pausing invalidates pending leaderboard navigation; resuming does not bring it
            // back.
            if (pause) ++leaderboardNavigationVersion;
            base.OnPause(pause);
        }
        void HandleCopySeed(){
            GUIUtility.systemCopyBuffer = POBSceneManager.CurrentSeed;
            LocalizationUtilities.ShowAlertFromUITable("CopyFinish");
        }
        void HandleBugReport(){
            PanelManager.Instance.OpenRegisteredPanel(POBPanelKey.BugReportPanel);
        }
        void HandleRestart()
        {
            // Restart stays blocked until the settlement commits, and each press makes one more
            // save attempt straight away.
            if (settlementViewOpen && !TryPersistSettlement()) return;
            PersistentSingleton<Player>.Instance.SetPlayerActive(false, true);
        }

        void Update()
        {
            // Throttled retry. For example, an attempt at 10.2 s sets the next retry to 11.2 s,
            // and frames before that return early.
            if (!settlementViewOpen || settlementSaved || GameplayClock.Realtime.Now < nextSettlementRetry) return;
            settlementSaved = TryPersistSettlement();
            restartButton.interactable = settlementSaved;
        }

        bool TryPersistSettlement()
        {
            // Stamped before any early return, so even a missing owner token is retried only once
            // per second.
            nextSettlementRetry = GameplayClock.Realtime.Now + 1f;
            if (endlessSettlementOwner == null) return false;
            Player player = PersistentSingleton<Player>.Instance;
            // Preparation happens at most while it is still pending and the player's gameplay
            // runtime is active: the save event fires first, then current resources are handed to
            // the settlement.
            if (!SaveUtilities.IsEndlessSettlementPrepared(endlessSettlementOwner)
                && player && player.IsGameplayRuntimeActive)
            {
                SaveGameEvent.Trigger();
                SaveUtilities.PrepareEndlessSettlement(endlessSettlementOwner, player.Inventory.ResourceInventory.CurrentResources);
            }
            // A commit is attempted on every call, prepared or not; success ends the retries.
            if (SaveUtilities.TryCommitEndlessSettlement(endlessSettlementOwner)) return true;
            // The failure alert and log appear once per owner token; later failures stay silent
            // until a new token arrives.
            if (!settlementFailureShown)
            {
                settlementFailureShown = true;
                Debug.LogWarning($"[Settlement] Slot {SaveUtilities.CurrentSlotIndex}: {SaveUtilities.EndlessSettlementError}");
                LocalizationUtilities.ShowAlertFromUITable("SaveOperationFailed");
            }
            return false;
        }

        /// <summary>
        /// If no snapshot was captured, it builds a fresh record. After the two preloads it gives
        /// up when the panel was destroyed or disabled, or when inventorySnapshot no longer holds
        /// the same reference, for example after OnExit nulled it or a new OnEnter replaced it.
        /// </summary>
        async void HandleBuildDetails()
        {
            MatchHistoryRecord sourceSnapshot = inventorySnapshot;
            var snapshot = sourceSnapshot ?? MatchHistoryManager.BuildCurrentRunRecord(ResolveCurrentEndType(), GameProgressManager.Killer);
            // Weapon data and weapon mod data are preloaded one after the other before the
            // inventory panel gets the snapshot.
            await WeaponDataProvider.PreloadWeaponsAsync(MatchHistoryRecordWeaponIds.Get(snapshot));
            await WeaponModDataProvider.PreloadWeaponModsAsync(MatchHistoryRecordWeaponModIds.Get(snapshot));
            if (!this || !isActiveAndEnabled || !ReferenceEquals(sourceSnapshot, inventorySnapshot)) return;
            PanelManager.Instance.OpenRegisteredPanel<IScoreInventorySnapshotReceiver>(
                POBPanelKey.InventoryPanel,
                x => x.SetScoreInventorySnapshot(snapshot));
        }
        /// <summary>
        /// The first matching header wins, in this order: weekly tower, tower, weekly finish,
        /// endless, plain finish. A run matching none of them, such as a death in an ordinary room,
        /// gets no header, only the common block below.
        /// </summary>
        string GetText(){
            damageText.SetText(DamageCounter.DamageText);
            copySeedText.SetText(LocalizationUtilities.GetText(textConfig.UIContent,"CopySeed"));
            bugReportText.text = LocalizationUtilities.GetText(textConfig.UIContent,"Bug");
            restartText.text = LocalizationUtilities.GetText(textConfig.UIContent,"Restart");
            if(buildDetailsText) buildDetailsText.text = GetBuildDetailsLabel();
            BattleResultSnapshot result = displayResult;
            float battleTime = result.BattleTime;
            sb.Clear(); //清空当前内容
            if(isWeeklyTower)AppendWeeklyTowerText();
            else if(isTower) AppendTowerText(battleTime);
            else if(isWeeklyFinish) AppendWeeklyChallengeText(result);
            else if(isEndless) AppendEndlessText();
            else if(isFinish) AppendFinishText(battleTime);
            
            // ---------- 追加公共信息 ----------
            if(!isTower && !isWeeklyFinish && !isWeeklyTower) AddDifficultyText();

            sb.AppendLine("---------------------------------------------");
            // For weekly challenge runs, GetBattleTimeText shows the battle time in
            // leaderboard-score format.
            sb.AppendLine(LocalizationUtilities.GetText(textConfig.UIContent,"BattleTime")+":  "+GetBattleTimeText(result));
            sb.AppendLine(LocalizationUtilities.GetText(textConfig.UIContent,"TotalTime")+": "+result.TotalTimeString);
            sb.AppendLine($"{LocalizationUtilities.GetText(textConfig.UIContent, "TotalKills")}: {result.RoundKills}");         
            if(isWeeklyFinish)AppendWeeklyRuleSummary();
            // The whole block is tinted with the description colour as one string.
            return sb.ToString().StringColor(textConfig.DesColor);
        }

        /// <summary>
        /// Writes the header and the slot line; the slot number is zero-padded to two digits, so
        /// slot 3 reads "#03". The weapon name is blank when there is no weapon. A non-blank
        /// runtime error adds a localized notice. Analytics logs slot 0 when there is no slot, and
        /// leaderboard navigation starts without being awaited.
        /// </summary>
        void AppendWeeklyTowerText()
        {
            WeeklyTowerChallengeSlotSnapshot slot = WeeklyTowerChallengeRuntime.CurrentSlot;
            string mode = LocalizationUtilities.GetText(textConfig.DifficultyName,
                ModeType.WeeklyChallenge.ToString());
            string challenge = LocalizationUtilities.GetText(textConfig.DifficultyName,
                ModeType.Tower.ToString());
            sb.AppendLine($"<size=150%>{mode} · {challenge} {LocalizationUtilities.GetText(textConfig.UIContent, "Clear")}</size>");
            if (slot != null)
            {
                WeeklyTowerWeaponSnapshot weapon = WeeklyTowerChallengeRuntime.CurrentWeapon;
                string weaponName = weapon == null ? string.Empty : LocalizationUtilities.GetText(textConfig.WeaponNameTable, weapon.WeaponId);
                sb.AppendLine($"#{slot.SlotNumber:00}  {weaponName}");
            }
            if (!string.IsNullOrWhiteSpace(WeeklyTowerChallengeRuntime.LastError))
            {
                sb.AppendLine(LocalizationUtilities.GetText(textConfig.DifficultyDes,
                    "Weekly_TowerUnavailable"));
                Debug.LogWarning("[WeeklyTower] " + WeeklyTowerChallengeRuntime.LastError);
            }
            POBAnalytics.LogTimeline("GameClear",
                $"WeeklyTower-{(slot != null ? slot.SlotNumber : 0):00}");
            OpenWeeklyTowerLeaderboardAsync().Forget();
        }

        /// <summary>
        /// Captures the attempt and the navigation version, waits for the upload, then navigates
        /// only if the panel is still active, in the same showing and still a weekly tower run, and
        /// the completed attempt is the same object.
        /// </summary>
        async UniTask OpenWeeklyTowerLeaderboardAsync()
        {
            WeeklyTowerLeaderboardAttempt attempt = WeeklyTowerChallengeRuntime.CompletedLeaderboardAttempt;
            if (attempt == null || !SupportsLeaderboards) return;
            int version = leaderboardNavigationVersion;
            await WeeklyTowerChallengeRuntime.WaitForLeaderboardUploadAsync();
            if (!this || !isActiveAndEnabled || version != leaderboardNavigationVersion
                || !isWeeklyTower || !ReferenceEquals(attempt, WeeklyTowerChallengeRuntime.CompletedLeaderboardAttempt)) return;
            // The cycle start is stored in the leaderboard panel's static pending field before
            // opening it.
            LeaderBoardsPanel.PendingCycleStartUtc = attempt.CycleStartUtc;
            OpenLeaderboardIfSupported(
                LeaderboardMode.WeeklyTower,
                attempt.FloorNumber.ToString());
        }

        static bool SupportsLeaderboards =>
            PlatformServiceFactory.Instance.SupportsLeaderboards;

        /// <summary>
        /// Uploads only when official progress may be awarded, the platform supports leaderboards
        /// and the board name is non-empty. isDescending is false for time scores (tower, speedrun)
        /// and true for the endless score.
        /// </summary>
        static void UploadScoreIfSupported(string boardName, int score, bool isDescending)
        {
            if (!WorkshopSessionIntegrity.CanAwardOfficialProgress
                || !SupportsLeaderboards || string.IsNullOrEmpty(boardName)) return;
            PlatformServiceFactory.Instance.UploadScore(boardName, score, isDescending);
        }

        /// <summary>
        /// Mode and filter go into static pending fields first, then the panel is opened by key.
        /// </summary>
        static void OpenLeaderboardIfSupported(
            LeaderboardMode mode,
            string filterKey = null)
        {
            if (!SupportsLeaderboards) return;
            LeaderBoardsPanel.PendingMode = mode;
            LeaderBoardsPanel.PendingFilterKey = filterKey;
            PanelManager.Instance.OpenRegisteredPanel(
                POBPanelKey.LeaderBoardsPanel);
        }

        /// <summary>
        /// The board name comes from the current season when one exists, or else from the level
        /// type joined to TowerPanel.KeyBase. The score is the battle time truncated, so 125.9 s
        /// uploads as 125. The leaderboard opens filtered by level type.
        /// </summary>
        void AppendTowerText(float battleTime)
        {
            TowerLevelType levelType = POBSceneManager.CurrentRoom.RoomConfig.TowerLevelType;
            string towerName      = "<size=150%>" + LocalizationUtilities.GetText(textConfig.TowerName,
                                       levelType.ToString()) + "</size>";
            sb.AppendLine(towerName + "<size=150%>" + LocalizationUtilities.GetText(textConfig.UIContent,"Clear") + "</size>");
            SeasonConfig season = MonoSingleton<SeasonManager>.Instance?.CurrentSeason;
            UploadScoreIfSupported(
                (Object)season != (Object)null
                    ? LeaderboardNameBuilder.Tower(season, levelType)
                    : $"{levelType}{TowerPanel.KeyBase}", (int)battleTime, false); //上传完成时间
            OpenLeaderboardIfSupported(LeaderboardMode.Tower,
                                levelType.ToString());
            OnClearTowerEvent.Trigger(levelType);
            // Counts as a perfect battle when no DamageCounter exists or the total damage taken is
            // zero or less.
            if (MonoSingleton<DamageCounter>.Instance == null ||
                MonoSingleton<DamageCounter>.Instance.TotalDamageTaken <= 0f)
                POBAchievements.TriggerCanonical("ACH_PERFECTBATTLE_BOSS_0");
            // Passes the enum value plus one, so the first tower level type records as 1.
            POBAchievements.RecordTowerClear((int)levelType + 1);
            POBAnalytics.LogTimeline("GameClear", $"{levelType}");
        }
        /// <summary>
        /// Converts battle time to a leaderboard score and completes the run if a manager exists.
        /// The difficulty bonus is built and granted directly here, with no settlement token. The
        /// leaderboard opens only when an upload descriptor is accepted; otherwise a warning is
        /// logged.
        /// </summary>
        void AppendWeeklyChallengeText(BattleResultSnapshot result)
        {
            WeeklyChallengeManager manager = MonoSingleton<WeeklyChallengeManager>.Instance;
            int leaderboardScore = WeeklyChallengeManager.ToLeaderboardScore(result.BattleTime);
            sb.AppendLine("<size=150%>"+LocalizationUtilities.GetText(textConfig.DifficultyName,ModeType.WeeklyChallenge.ToString())+" "+LocalizationUtilities.GetText(textConfig.UIContent,"Clear")+"</size>");
            manager?.CompleteRun(leaderboardScore);
            int num = DifficultyPanel.CurrentDifficultyAmount;
            DifficultySettingsConfig settingsConfig = ConfigInitSingleton<DifficultySettingsConfig>.Current;
            // The bonus needs a base entry for the current difficulty and more than one room in
            // the run.
            if (settingsConfig.DefaultDifficultyBounus.TryGetValue(DifficultyPanel.CurrentDifficultyType, out var value4)
                && POBSceneManager.TotalRoomCount > 1)
            {
                var rewards = BuildDifficultyBonusRewards(value4,
                    settingsConfig.DifficultyExtraBonusFormulas, num,
                    POBSceneManager.TotalRoomCount);
                SubjectEvent<IncreaseResourceEvent, Core, Dictionary<ResourceType, int>>.Trigger(PersistentSingleton<Player>.Instance.Core, rewards);
                sb.AppendLine(LocalizationUtilities.GetText(textConfig.UIContent,"DifficultyBonus")+": " + StringUtilities.ResourceString(rewards));
            }
            if (CompetitiveRunContext.TryGetCurrentUpload(
                    CompetitiveMode.Weekly, out CompetitiveRunDescriptor weeklyDescriptor,
                    out CompetitiveUploadRejection rejection))
                OpenLeaderboardIfSupported(LeaderboardMode.WeeklyChallenge,
                    weeklyDescriptor.BoardKey);
            else Debug.LogWarning($"[Leaderboard] Weekly open rejected: {rejection}");
            if ((Object)manager != (Object)null)
            {
                sb.AppendLine(string.Format(
                    LocalizationUtilities.GetText(textConfig.UIContent, "Weekly_Seed"),
                    manager.WeeklySeedString));
            }
            POBAnalytics.LogTimeline("GameClear", $"WeeklyChallenge-{leaderboardScore}");
        }
        /// <summary>
        /// Uploads only when the speedrun descriptor is accepted, but opens the speedrun
        /// leaderboard either way, filtered by the difficulty type.
        /// </summary>
        void AppendFinishText(float battleTime){
            sb.AppendLine("<size=150%>"+LocalizationUtilities.GetText(textConfig.UIContent,"Clear")+"</size>\n ");
            if (CompetitiveRunContext.TryGetCurrentUpload(
                    CompetitiveMode.SpeedRun, out CompetitiveRunDescriptor speedDescriptor,
                    out CompetitiveUploadRejection rejection))
                UploadScoreIfSupported(speedDescriptor.BoardKey, (int)battleTime, false);
            else Debug.LogWarning($"[Leaderboard] SpeedRun upload rejected: {rejection}");
            OpenLeaderboardIfSupported(
                LeaderboardMode.SpeedRun,
                DifficultyPanel.CurrentDifficultyType.ToString());
            POBAchievements.RecordRoundCoinZero(GameProgressManager.SaveData.RoundResourceReduce);
            POBAnalytics.LogTimeline("GameClear", $"{DifficultyPanel.CurrentDifficultyType}-{DifficultyPanel.CurrentDifficultyAmount}");
        }
        /// <summary>
        /// Unlocks the endless finish and uploads the endless score, where higher is better, when
        /// the descriptor is accepted; the endless leaderboard opens unfiltered either way.
        /// </summary>
        void AppendEndlessText(){
            sb.AppendLine("<size=150%>"+LocalizationUtilities.GetText(textConfig.UIContent,"Endless")+"</size>\n ");
            EndlessAchievementBridge.UnlockNewEndlessFinish();
            if (CompetitiveRunContext.TryGetCurrentUpload(
                    CompetitiveMode.NewEndless, out CompetitiveRunDescriptor endlessDescriptor,
                    out CompetitiveUploadRejection rejection))
                UploadScoreIfSupported(endlessDescriptor.BoardKey,
                    EndlessLeaderboardScore.CurrentScore, true);
            else Debug.LogWarning($"[Leaderboard] Endless upload rejected: {rejection}");
            OpenLeaderboardIfSupported(
                LeaderboardMode.Endless,
                null);
        }

        /// <summary>
        /// Outside weekly challenge runs, the snapshot's own time string is used; weekly runs show
        /// the same value that is uploaded as the score.
        /// </summary>
        static string GetBattleTimeText(BattleResultSnapshot result)
        {
            if (POBSceneManager.CurrentRunMode != GameRunMode.WeeklyChallenge)
                return result.BattleTimeString;
            return WeeklyChallengeManager.FormatScore(
                WeeklyChallengeManager.ToLeaderboardScore(result.BattleTime));
        }

        /// <summary>
        /// Adds nothing when there is no manager or there are no active rules. Otherwise it writes
        /// a blank line, a heading, then "- name" or "- name: description" per rule; the name falls
        /// back to the rule type's enum name when it has no key.
        /// </summary>
        void AppendWeeklyRuleSummary()
        {
            WeeklyChallengeManager manager = MonoSingleton<WeeklyChallengeManager>.Instance;
            if ((Object)manager == (Object)null || manager.ActiveRules.Count == 0) return;
            sb.AppendLine(string.Empty);
            sb.AppendLine(LocalizationUtilities.GetText(textConfig.UIContent, "Weekly_Rules"));
            foreach (WeeklyChallengeRule rule in manager.ActiveRules)
            {
                string name = string.IsNullOrEmpty(rule.NameKey)
                    ? rule.RuleType.ToString()
                    : LocalizationUtilities.GetText(textConfig.DifficultyName, rule.NameKey);
                string description = string.IsNullOrEmpty(rule.DescriptionKey)
                    ? string.Empty
                    : LocalizationUtilities.GetText(textConfig.DifficultyDes, rule.DescriptionKey);
                sb.AppendLine(string.IsNullOrEmpty(description)
                    ? "- " + name
                    : "- " + name + ": " + description);
            }
        }

        /// <summary>
        /// Prefers the battle manager's last result when it is valid. Otherwise it builds one from
        /// the game timer, with zero times when there is no timer, and marks it valid, so GetText
        /// always gets a usable snapshot.
        /// </summary>
        static BattleResultSnapshot ResolveResultSnapshot()
        {
            if (BattleManager.LastResult.IsValid) return BattleManager.LastResult;
            GameTimer timer = MonoSingleton<GameTimer>.Instance;
            return new BattleResultSnapshot
            {
                BattleTime = timer ? timer.BattleTimer : 0f,
                TotalTime = timer ? timer.TotalTimer : 0f,
                RoundKills = GameProgressManager.SaveData.RoundKills,
                IsValid = true
            };
        }

        /// <summary>
        /// Endless run mode wins over room type; a room matching none of the cases counts as a
        /// death.
        /// </summary>
        static MatchEndType ResolveCurrentEndType()
        {
            if (POBSceneManager.CurrentRunMode == GameRunMode.Endless) return MatchEndType.Endless;
            return POBSceneManager.CurrentRoomType switch
            {
                RoomType.RoomTower => MatchEndType.Tower,
                RoomType.EndlessRoom => MatchEndType.Endless,
                RoomType.EndRoom => MatchEndType.Clear,
                _ => MatchEndType.Death
            };
        }

        /// <summary>
        /// Clones the copy-seed button next to itself only when no build-details button is assigned
        /// and a copy-seed button exists. Runtime listeners are removed so the clone does not copy
        /// the seed, and its sibling index puts it right after the original.
        /// </summary>
        void EnsureBuildDetailsButton()
        {
            if (buildDetailsButton || !copySeedButton) return;
            buildDetailsButton = Instantiate(copySeedButton, copySeedButton.transform.parent);
            buildDetailsButton.name = "BuildDetailsButton";
            buildDetailsButton.onClick.RemoveAllListeners();
            buildDetailsButton.transform.SetSiblingIndex(copySeedButton.transform.GetSiblingIndex() + 1);
        }

        /// <summary>
        /// Uses a hard-coded label when the lookup is blank or returns the key unchanged.
        /// </summary>
        static string GetBuildDetailsLabel()
        {
            string text = LocalizationUtilities.GetText(textConfig.UIContent, "BuildDetails");
            return string.IsNullOrWhiteSpace(text) || text == "BuildDetails" ? "构筑" : text;
        }

        /// <summary>
        /// Logs one mode name per showing.
        /// </summary>
        void CheckInformation(){
            string mode = isWeeklyTower ? "WeeklyTowerChallenge"
                        : isTower       ? "Tower"
                        : isEndless     ? "Endless"
                        : isWeeklyFinish ? "WeeklyChallenge"
                        :                "Normal";
            POBAnalytics.LogTimeline("GameMode", mode ?? "");
        }
        /// <summary>
        /// When the killer lookup returns its key unchanged, it is treated as having no entry, and
        /// no killer line is written.
        /// </summary>
        void AddDifficultyText(){
            string key0 = GameProgressManager.Killer;
            string killerText = LocalizationUtilities.GetText(textConfig.ScoreTable, key0);
            // 如果有条目，先追加
            if (key0 != killerText)
                sb.AppendLine("<size=150%>" + killerText + "</size>");
            int num = DifficultyPanel.CurrentDifficultyAmount;
            // 构造两行文本
            string diffText = LocalizationUtilities.GetText(textConfig.UIContent,"Difficulty") + ": " + LocalizationUtilities.GetText(textConfig.DifficultyName,difficultyType);
            // The extra-difficulty part appears only for amounts above zero.
            string extraText = num > 0
                ? $"  {LocalizationUtilities.GetText(textConfig.UIContent, "ExtraDifficulty")}: {num}"
                : string.Empty;//针对额外难度
            DifficultySettingsConfig settingsConfig = ConfigInitSingleton<DifficultySettingsConfig>.Current;
            if(settingsConfig.DefaultDifficultyBounus.TryGetValue(DifficultyPanel.CurrentDifficultyType, out var value4) && POBSceneManager.TotalRoomCount>1)
            {
                Dictionary<ResourceType, int> rewards;
                // In a settlement view, building and granting go as delegates to
                // ApplyEndlessDifficultyRewardsOnce with the owner token, which returns the
                // rewards to display; the other branch builds and grants on every call.
                if (settlementViewOpen)
                {
                    rewards = SaveUtilities.ApplyEndlessDifficultyRewardsOnce(
                        endlessSettlementOwner,
                        () => BuildDifficultyBonusRewards(value4,
                            settingsConfig.DifficultyExtraBonusFormulas, num,
                            POBSceneManager.TotalRoomCount),
                        rewards => SubjectEvent<IncreaseResourceEvent, Core, Dictionary<ResourceType, int>>
                            .Trigger(PersistentSingleton<Player>.Instance.Core, rewards));
                }
                else
                {
                    rewards = BuildDifficultyBonusRewards(value4,
                        settingsConfig.DifficultyExtraBonusFormulas, num,
                        POBSceneManager.TotalRoomCount);
                    SubjectEvent<IncreaseResourceEvent, Core, Dictionary<ResourceType, int>>
                        .Trigger(PersistentSingleton<Player>.Instance.Core, rewards);
                }
                extraText+="   "+LocalizationUtilities.GetText(textConfig.UIContent,"DifficultyBonus")+": " + StringUtilities.ResourceString(rewards);
            }//针对难度等级
            // The seed line and the difficulty line are written as one AppendLine separated by a
            // newline.
            sb.AppendLine(LocalizationUtilities.GetSeedText() + "\n" + diffText + "  " + extraText);
        }

        /// <summary>
        /// Covers every base reward type plus every type with a formula present. Each total is base
        /// times room count plus the extra reward. Types with a base entry are kept even at zero;
        /// others only when non-zero. For example, base {BloodSample: 1}, 3 rooms, difficulty 2 and
        /// no formula give 1×3 + 2 = 5.
        /// </summary>
        static Dictionary<ResourceType, int> BuildDifficultyBonusRewards(
            Dictionary<ResourceType, int> baseRewards,
            Dictionary<ResourceType, FormulaAsset> extraRewardFormulas,
            int difficultyAmount,
            int roomCount)
        {
            Dictionary<ResourceType, int> rewards = new();
            // A null base table or a room count of zero or less gives an empty result, so nothing
            // is granted or shown.
            if (baseRewards == null || roomCount <= 0) return rewards;

            HashSet<ResourceType> resourceTypes = new(baseRewards.Keys);
            if (extraRewardFormulas != null)
            {
                foreach (var formula in extraRewardFormulas)
                {
                    // Entries whose formula asset is missing add no resource type.
                    if (formula.Value) resourceTypes.Add(formula.Key);
                }
            }

            foreach (ResourceType resourceType in resourceTypes)
            {
                bool hasBaseReward = baseRewards.TryGetValue(resourceType, out int baseAmount);
                int baseTotal = hasBaseReward ? baseAmount * roomCount : 0;
                int extraTotal = CalculateExtraDifficultyReward(
                    resourceType, extraRewardFormulas, difficultyAmount, roomCount);
                int total = baseTotal + extraTotal;
                if (hasBaseReward || total != 0) rewards[resourceType] = total;
            }
            return rewards;
        }

        /// <summary>
        /// With a formula present, it is evaluated against the difficulty context and rounded to an
        /// int. Without one, BloodSample yields the difficulty amount and every other type yields
        /// 0. BloodSample only reaches this fallback when it is already in the base rewards.
        /// </summary>
        static int CalculateExtraDifficultyReward(
            ResourceType resourceType,
            Dictionary<ResourceType, FormulaAsset> extraRewardFormulas,
            int difficultyAmount,
            int roomCount)
        {
            if (extraRewardFormulas != null
                && extraRewardFormulas.TryGetValue(resourceType, out var formula) && formula)
            {
                return PobFormulaEvaluation.EvaluateToInt(
                    formula,
                    new DifficultyRewardFormulaContext(difficultyAmount, roomCount),
                    FormulaRoundingMode.Round,
                    0,
                    out _);
            }
            return resourceType == ResourceType.BloodSample ? difficultyAmount : 0;
        }

        /// <summary>
        /// Formula inputs: difficulty amount, total rooms, and level rooms read at construction.
        /// Every other input is a fixed constant: coin 0, rarity factor 1, enhancement 0, no cards,
        /// buff stacks or stats.
        /// </summary>
        sealed class DifficultyRewardFormulaContext : IPobFormulaValueContext
        {
            public DifficultyRewardFormulaContext(int difficultyAmount, int roomCount)
            {
                ExtraDifficultyAmount = difficultyAmount;
                TotalRoomCount = roomCount;
                LevelRoomCount = POBSceneManager.LevelRoomCount;
            }

            public int TotalRoomCount { get; }
            public int LevelRoomCount { get; }
            public float ExtraDifficultyAmount { get; }
            public float Coin => 0f;
            public float WeaponRarityFactor => 1f;
            public float EnhancementLevel => 0f;
            public int CardCount => 0;
            public int GetBuffStacks(int buffType) => 0;
            public float GetStat(int statType) => 0f;
        }
    }
}
