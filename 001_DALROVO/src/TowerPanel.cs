/*
 * Runs the tower lobby panel: it builds one button per TowerLevelType, lets the player select a
 * level and starts the run. The mode is re-checked on every call through IsWeeklyTowerLobby.
 * Normal mode unlocks levels up to the saved highest level, shows leaderboard entries, records
 * clears and saves the current level on exit. Weekly mode maps buttons to plan slots numbered
 * level value plus one, shows at most ten of them, and enters through WeeklyTowerChallengeRuntime
 * with a version counter that ignores outdated results. CurrentTowerLevel is static, so the
 * selection outlives a panel instance.
 */
using UnityEngine;
using UnityEngine.UI;
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using Cysharp.Threading.Tasks;
using DALROVO.Managers;
using DALROVO.POBUtilities;

namespace DALROVO
{

    /// <summary>
    /// 代表塔界面，玩家可以选择进入的通关难度
    /// （适配读取选项存档）
    /// </summary>
    public class TowerPanel : BasePanel
    {
        [SerializeField] private GameObject levelButton;
        [SerializeField] private Transform container;
        [SerializeField] private Button enterTowerButton;
        [SerializeField] private GameObject selectionObj;
        [SerializeField] private TextMeshProUGUI infoText;
        /// <summary>
        /// Filled once by Generate. Maps each level to its button and to the label that shows the
        /// level name and leaderboard text.
        /// </summary>
        Dictionary<TowerLevelType, (Button button, TextMeshProUGUI leaderboardText)> buttonInfos = new();
        private string currentRoomName;
        /// <summary>
        /// Bumped by every weekly entry attempt and by OnExit. An attempt that finds a different
        /// value after its await knows it was superseded and leaves the UI alone.
        /// </summary>
        private int enterRequestVersion;
        public static TowerLevelType CurrentTowerLevel;
        private TowerLevelType highestTowerLevel;
        private static LevelConfig levelConfig => ConfigLoadSingleton<LevelConfig>.Current;
        public static string CurrentTowerKey => CurrentTowerLevel.ToString() + KeyBase;
        public static string KeyBase => "Tower";
        /// <summary>
        /// Evaluated on every access, so the mode follows the manager's current track. A missing
        /// manager means normal mode.
        /// </summary>
        private static bool IsWeeklyTowerLobby => WeeklyChallengeManager.Instance?.CurrentTrack == WeeklyChallengeTrackType.Tower;

        protected override UniTask OnInitAsync()
        {
            // Load must come before Generate, because Generate decides each button's unlock state
            // from the loaded highest level.
            Load();
            Generate();
            BaseEvent<OnClearTowerEvent, TowerLevelType>.Register(HandleClearTower);
            ConsoleCode.OnUnlockAllDifficulty += HandleUnlock;
            return base.OnInitAsync();
        }
        protected override void OnDestroy()
        {
            base.OnDestroy();
            foreach (var info in buttonInfos)
            {
                info.Value.button.onClick.RemoveAllListeners();
            }
            BaseEvent<OnClearTowerEvent, TowerLevelType>.Unregister(HandleClearTower);
            ConsoleCode.OnUnlockAllDifficulty -= HandleUnlock;
        }

        private void Generate()
        {
            // Guards against building a second set of buttons if initialisation runs again.
            if (buttonInfos.Count > 0)
                return;
            foreach (TowerLevelType level in Enum.GetValues(typeof(TowerLevelType)))
            {
                var panel = Instantiate(levelButton, container);
                panel.SetActive(true);
                var button = panel.GetComponentInChildren<Button>();
                button.onClick.AddListener(() => OnLevelButtonClicked(level));
                // A level is unlocked when its numeric value does not exceed the highest level's
                // value.
                bool isUnlocked = (int)level <= (int)highestTowerLevel;
                button.interactable = isUnlocked;
                var text = panel.GetComponentInChildren<TextMeshProUGUI>();
                buttonInfos[level] = ValueTuple.Create(button, text);
            }
            // A saved current level more than one step past the highest is pulled back to the
            // highest. For example, with highest value 2, a current value of 4 becomes 2 and a
            // value of 3 stays.
            if (CurrentTowerLevel > highestTowerLevel + 1)
            {
                CurrentTowerLevel = highestTowerLevel;
            }
        }

        public override void OnEnter()
        {
            base.OnEnter();
            if (IsWeeklyTowerLobby)
            {
                RefreshWeeklyTowerButtons();
                // The weekly branch returns before any leaderboard work. The enter listener is
                // added in both branches and removed in OnExit, so adds and removes stay paired.
                enterTowerButton.onClick.AddListener(OnEnterClicked);
                return;
            }
            foreach (var info in buttonInfos)
            {
                info.Value.button.gameObject.SetActive(true);
                info.Value.button.interactable = (int)info.Key <= (int)highestTowerLevel;
                info.Value.leaderboardText.text = LocalizationUtilities.GetText(textConfig.TowerName, info.Key.ToString(), info.Value.button.interactable ? textConfig.DesColor : textConfig.IconLockColor);
                // The label is set twice: once right away without a score, then again in the
                // callback with the player's own entry appended when one exists. The callback
                // reads the button's interactable state at the time it runs.
                PlatformServiceFactory.Instance.GetSelfLeaderboardEntry
                    (
                    info.Key.ToString() + KeyBase,
                    (selfEntry) =>
                    {
                        string levelText = LocalizationUtilities.GetText(textConfig.TowerName, info.Key.ToString(), info.Value.button.interactable ? textConfig.DesColor : textConfig.IconLockColor);
                        var content = selfEntry != null ? LocalizationUtilities.GetLeaderBoardText(true, selfEntry) : string.Empty;
                        info.Value.leaderboardText.text = levelText + " " + content;
                    });
            }
            // Re-selecting the current level refreshes the info text, moves the selector and
            // preloads the room.
            OnLevelButtonClicked(CurrentTowerLevel);
            enterTowerButton.onClick.AddListener(OnEnterClicked);
        }
        public override void OnExit()
        {
            var weeklyTower = IsWeeklyTowerLobby;
            // Bumping the version before leaving stops a pending weekly attempt from re-enabling
            // the button or writing an error.
            enterRequestVersion++;
            if (weeklyTower)
                WeeklyTowerChallengeRuntime.CancelPendingBeginAttempt();
            base.OnExit();
            if (!weeklyTower)
                SaveUtilities.AddPermKeyAndFlush<TowerLevelType>(SaveUtilities.CurrentTowerKey, CurrentTowerLevel);
            enterTowerButton.onClick.RemoveListener(OnEnterClicked);
        }
        private void HandleClearTower(TowerLevelType levelType)
        {
            if (IsWeeklyTowerLobby)
                return;
            // Clearing a level below the highest changes nothing. Clearing the highest unlocks the
            // next one: with highest Level2, clearing Level1 is ignored and clearing Level2 raises
            // the highest to Level3 and saves it.
            if ((int)levelType < (int)highestTowerLevel)
            {
                return;
            }
            var nextLevel = levelType + 1;
            highestTowerLevel = nextLevel;
            SaveUtilities.AddPermKeyAndFlush<TowerLevelType>(SaveUtilities.HighestTowerKey, highestTowerLevel);
            // Looked up with TryGetValue because the level after the last one has no button.
            if (buttonInfos.TryGetValue(nextLevel, out var info))
            {
                info.button.interactable = true;
                info.leaderboardText.text = LocalizationUtilities.GetText(textConfig.TowerName, nextLevel.ToString(), textConfig.DesColor);
            }
        }
        private void OnLevelButtonClicked(TowerLevelType type)
        {
            try
            {
                if (IsWeeklyTowerLobby)
                {
                    // The slot number is the level's numeric value plus one, so value 0 maps to
                    // slot 1.
                    int slotNumber = (int)type + 1;
                    var slot = WeeklyChallengeManager.Instance?.TowerPlan?.Slots?
                        .FirstOrDefault(value => value != null && value.SlotNumber == slotNumber);
                    // With no slot, the enter button is disabled and the unavailable text is
                    // shown, while the selector and CurrentTowerLevel stay where they were.
                    if (slot == null)
                    {
                        infoText.text = LocalizationUtilities.GetText(textConfig.DifficultyDes, "Weekly_TowerUnavailable");
                        enterTowerButton.interactable = false;
                        return;
                    }

                    MoveSelect(selectionObj.transform, buttonInfos[type].button.transform, 1);
                    CurrentTowerLevel = type;
                    currentRoomName = slot.RoomId;
                    enterTowerButton.interactable = true;
                    infoText.text = BuildWeeklyTowerSlotText(WeeklyChallengeManager.Instance?.Config?.TowerChallenge, slot);
                    RoomUtility.PreLoadRoom(currentRoomName);
                    return;
                }

                infoText.text = LocalizationUtilities.GetText(textConfig.TowerDes, type.ToString(), textConfig.DesColor);
                enterTowerButton.interactable = true;
                MoveSelect(selectionObj.transform, buttonInfos[type].button.transform, 1);
                CurrentTowerLevel = type;
                // If the config has no room for the level, currentRoomName keeps whatever it held
                // before.
                if (levelConfig.TowerRooms.TryGetValue(type, out string value))
                {
                    currentRoomName = value;
                    RoomUtility.PreLoadRoom(value);
                }
            }
            catch (Exception e)
            {
                // The exception is logged and swallowed, so a failed selection keeps any UI
                // changes made before the throw.
                Debug.LogException(e);
            }
        }

        private void OnEnterClicked()
        {
            if (IsWeeklyTowerLobby)
            {
                EnterWeeklyTowerAsync().Forget();
                return;
            }

            PersistentSingleton<POBSceneManager>.Instance.ChangeToTowerRoom(currentRoomName);
        }

        private async UniTaskVoid EnterWeeklyTowerAsync()
        {
            // Captures this attempt's version so the result can be compared after the await.
            int requestVersion = ++enterRequestVersion;
            int slotNumber = (int)CurrentTowerLevel + 1;
            // The floor key is the slot padded to two digits: slot 3 gives "03".
            string floorKey = slotNumber.ToString("00");
            // Disabled while the attempt runs, so repeated clicks cannot start overlapping
            // attempts.
            enterTowerButton.interactable = false;
            bool entered = await WeeklyTowerChallengeRuntime.BeginAttemptAsync(floorKey);
            // On success, or when a newer attempt or an exit has bumped the version, the method
            // leaves the button as it is. Otherwise it re-enables the button and shows any error.
            if (entered || requestVersion != enterRequestVersion)
                return;
            enterTowerButton.interactable = true;
            if (!string.IsNullOrWhiteSpace(WeeklyTowerChallengeRuntime.LastError))
            {
                infoText.text = LocalizationUtilities.GetText(textConfig.DifficultyDes, WeeklyTowerChallengeRuntime.LastErrorKey);
                Debug.LogWarning($"[WeeklyTower] {WeeklyTowerChallengeRuntime.LastError}");
            }
        }

        private void RefreshWeeklyTowerButtons()
        {
            WeeklyTowerChallengeRuntime.MarkLobbyEntered();
            var plan = WeeklyChallengeManager.Instance?.TowerPlan;
            foreach (var info in buttonInfos)
            {
                int slotNumber = (int)info.Key + 1;
                // Only slots 1 through 10 get a button; levels beyond that are hidden.
                bool active = slotNumber <= 10;
                info.Value.button.gameObject.SetActive(active);
                if (!active)
                    continue;

                var slot = plan?.Slots?.FirstOrDefault(value => value != null && value.SlotNumber == slotNumber);
                info.Value.button.interactable = slot != null;
                info.Value.leaderboardText.text = GetWeeklyTowerFloorName(slotNumber);
            }
            // A selection with value 10 or more would map past slot 10, so it falls back to
            // Level1.
            if ((int)CurrentTowerLevel >= 10)
                CurrentTowerLevel = TowerLevelType.Level1;
            OnLevelButtonClicked(CurrentTowerLevel);
        }

        internal static string BuildWeeklyTowerSlotText(WeeklyTowerChallengeConfig config, WeeklyTowerChallengeSlotSnapshot slot)
        {
            // When the gameplay rules for the slot cannot be resolved, the slot shows the same
            // unavailable text as a missing slot.
            if (!WeeklyTowerChallengePlanBuilder.TryResolveGameplayRules(
                    config,
                    slot,
                    out var rules,
                    out _))
                return LocalizationUtilities.GetText(textConfig.DifficultyDes, "Weekly_TowerUnavailable");

            var parts = new List<string>();
            foreach (var rule in rules)
            {
                var name = string.IsNullOrWhiteSpace(rule.NameKey)
                    ? string.Empty
                    : LocalizationUtilities.GetText(textConfig.DifficultyName, rule.NameKey);
                var description = string.IsNullOrWhiteSpace(rule.DescriptionKey)
                    ? string.Empty
                    : LocalizationUtilities.GetText(textConfig.DifficultyDes, rule.DescriptionKey);
                // Each rule contributes "name\ndescription", or whichever of the two is present.
                // Blank parts and exact duplicates are skipped, and the parts that remain are
                // separated by a blank line.
                var part = string.IsNullOrWhiteSpace(name)
                    ? description
                    : string.IsNullOrWhiteSpace(description) ? name : $"{name}\n{description}";
                if (!string.IsNullOrWhiteSpace(part) && !parts.Contains(part))
                    parts.Add(part);
            }

            return string.Join("\n\n", parts);
        }

        private static string GetWeeklyTowerFloorName(int slotNumber)
        {
            var title = LocalizationUtilities.GetText(
                textConfig.DifficultyName,
                $"RT_Level_{slotNumber}");
            // When the weekly title key gives blank text, the normal tower name for "Level{n}" is
            // used instead.
            return string.IsNullOrWhiteSpace(title)
                ? LocalizationUtilities.GetText(textConfig.TowerName, $"Level{slotNumber}")
                : title;
        }
        private void HandleUnlock()
        {
            if (IsWeeklyTowerLobby)
                return;
            foreach (TowerLevelType type in Enum.GetValues(typeof(TowerLevelType)))
            {
                // The highest level is set to each level before clearing it, so the
                // lower-than-highest check passes every time. After the loop the highest is one
                // past the last defined level, and that value is saved.
                highestTowerLevel = type;
                HandleClearTower(type);
            }
        }
        private void Load()
        {
            // Both values default to Level1 when nothing has been saved.
            CurrentTowerLevel = SaveUtilities.LoadPermKey<TowerLevelType>(SaveUtilities.CurrentTowerKey, TowerLevelType.Level1);
            highestTowerLevel = SaveUtilities.LoadPermKey<TowerLevelType>(SaveUtilities.HighestTowerKey, TowerLevelType.Level1);
        }
    }
}
