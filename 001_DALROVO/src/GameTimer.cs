/*
 * Keeps two clocks for a run: TotalTimer grows every frame while the timer runs, and BattleTimer
 * grows only while it runs and is not paused. BattleTimer is the one shown on timerText. Room
 * entry drives both through HandleRoomChange, which resets, starts, pauses or resumes them
 * depending on room type, level and whether the room counts time. Load, save and restart events
 * are registered in Start and removed in OnDestroy; they restore the pair from a run key, store
 * it, or zero it. Each save also adds the TotalTimer gained since the previous save or load to the
 * overall play time in GameProgressManager.
 */
using TMPro;
using UnityEngine;

namespace DALROVO
{
    public class GameTimer : MonoSingleton<GameTimer>
    {
        [SerializeField]
        private TextMeshProUGUI timerText;

        [System.Serializable]
        private struct SaveGameTimer
        {
            public float BattleTimer;
            public float TotalTimer;
        }

        private bool isRunning = false;
        private bool isPaused = false;
        public float BattleTimer { get; private set; }
        public float TotalTimer { get; private set; }
        public string BattleTimeString => FormatTime(BattleTimer);
        public string TotalTimeString => FormatTime(TotalTimer);
        /// <summary>
        /// -1 never equals a floored time, so the first UpdateTimerDisplay after a reset always
        /// redraws.
        /// </summary>
        private int _lastDisplayedSeconds = -1;
        private float _lastSavedTotalTimer;

        private static string FormatTime(float time)
        {
            // Example: 125.7 seconds gives 2 minutes and 5 seconds, shown as "02:05".
            int m = Mathf.FloorToInt(time / 60);
            int s = Mathf.FloorToInt(time % 60);
            return string.Format("{0:D2}:{1:D2}", m, s);
        }

        void Start()
        {
            ResetTimer();
            POBSceneManager.OnBeforeEnterRoom += HandleRoomChange;
            BaseEvent<LoadGameEvent>.Register(LoadTimer);
            BaseEvent<SaveGameEvent>.Register(SaveGame);
            BaseEvent<RestartGameEvent>.Register(ResetTimer);
        }

        private void OnDestroy()
        {
            POBSceneManager.OnBeforeEnterRoom -= HandleRoomChange;
            BaseEvent<LoadGameEvent>.Unregister(LoadTimer);
            BaseEvent<SaveGameEvent>.Unregister(SaveGame);
            BaseEvent<RestartGameEvent>.Unregister(ResetTimer);
        }

        private void HandleRoomChange(LevelType level, RoomConfig roomConfig, int totalRoom, string roomName)
        {
            // The steps run in order: a reset first stops the clock, then a level 4+ counting room
            // starts it, then the pause flag follows IsCountTimeRoom. So below level 4 nothing
            // runs, and at level 4+ a non-tower room that does not count time pauses BattleTimer
            // while TotalTimer keeps going if it already was.
            if (roomConfig.RoomType == RoomType.RoomTower || level < LevelType.Level_4)
            {
                ResetTimer();
            }
            // Arena room start counting
            if (level >= LevelType.Level_4 && roomConfig.IsCountTimeRoom)
            {
                isRunning = true;
            }

            if (!roomConfig.IsCountTimeRoom)
            {
                PauseTimer();
            }
            else
            {
                ResumeTimer();
            }
        }

        private static string saveKey => "SaveGameTimerKey";

        internal void ReloadFromRunKey()
        {
            var save = SaveUtilities.LoadRunKey(saveKey, new GameTimerSaveData());
            BattleTimer = save.BattleTimer;
            TotalTimer = save.TotalTimer;
            // Matching the baseline to the loaded total keeps the next save from adding
            // already-counted time to the overall play time.
            _lastSavedTotalTimer = TotalTimer;
        }

        private void LoadTimer()
        {
            ReloadFromRunKey();
        }

        private void SaveGame()
        {
            var saveData = new GameTimerSaveData
            {
                BattleTimer = BattleTimer,
                TotalTimer = TotalTimer
            };

            SaveUtilities.AddRunKey(saveKey, saveData);

            // Example: saved at 100 s and now at 130 s, so 30 s is added and the baseline moves to
            // 130.
            float timeGameTimerPlusWhenSave = TotalTimer - _lastSavedTotalTimer;
            if (timeGameTimerPlusWhenSave > 0)
            {
                GameProgressManager.SaveData.TotalPlayTime += timeGameTimerPlusWhenSave;
                _lastSavedTotalTimer = TotalTimer;
            }
        }

        void Update()
        {
            if (isRunning)
            {
                // Counted before the pause check, so pauses do not stop TotalTimer.
                TotalTimer += Time.deltaTime; // run timer
            }

            if (!isRunning || isPaused)
            {
                return; // not running or paused
            }

            BattleTimer += Time.deltaTime;
            UpdateTimerDisplay();
        }

        private void PauseTimer()
        {
            isPaused = true;
        }

        private void ResumeTimer()
        {
            isPaused = false;
        }

        private void ResetTimer()
        {
            StopTimer();
            BattleTimer = 0f;
            TotalTimer = 0f;
            _lastSavedTotalTimer = 0f;
            _lastDisplayedSeconds = -1;
            timerText.text = string.Empty;
        }

        internal void ResetForNewAttempt()
        {
            ResetTimer();
        }

        public void StopTimer()
        {
            isRunning = false;
            isPaused = false;
        }

        private void UpdateTimerDisplay()
        {
            int seconds = Mathf.FloorToInt(BattleTimer);
            // Text is rebuilt only when the whole second changes, so the hundredths field shows
            // the value from the frame that crossed that second.
            if (seconds == _lastDisplayedSeconds) return;
            _lastDisplayedSeconds = seconds;

            int minutes = seconds / 60;
            int secs = seconds % 60;
            int milli = Mathf.FloorToInt((BattleTimer * 100) % 100);

            timerText.text = string.Format("{0:00}:{1:00}:{2:00}", minutes, secs, milli);
        }
    }
}
