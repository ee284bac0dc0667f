/*
 * Keeps two ordinal, case-sensitive maps keyed by achievement id: one holds the state and one
 * holds counts per condition index. Start subscribes to the save and load events and loads at
 * once. Process matches events against the conditions and counts them. IsComplete then decides
 * whether an achievement unlocks. GetState and GetProgress only read the maps, and ExportSaveData
 * copies both maps for saving.
 */
using System;
using System.Collections.Generic;
using DALROVO;
using UnityEngine;
using TelnoLio.Core;

namespace TelnoLio.Achievement
{
    /// <summary>
    /// Keeps the state and progress of every achievement it holds. TriggerEvent counts an event
    /// against the conditions of each locked achievement; when all of them reach their target the
    /// achievement is unlocked and "Achievement.Unlocked" is raised on EventManager with its id.
    /// The state is kept in the game's save (SaveUtilities) on every change and save, and read back on load.
    /// </summary>
    public class AchievementManager : Singleton<AchievementManager>
    {
        private const string SaveKey = "AchievementSystem";

        /// <summary>
        /// Null entries in this list are skipped by the category filter, by Process and by
        /// GetProgress.
        /// </summary>
        [SerializeField] private List<AchievementSO> achievements = new List<AchievementSO>();

        /// <summary>
        /// An id missing from this map reads as Locked through GetState, so only ids that have left
        /// Locked need an entry.
        /// </summary>
        private readonly Dictionary<string, AchievementState> states = new Dictionary<string, AchievementState>(StringComparer.Ordinal);
        /// <summary>
        /// An entry is created here the first time one of the achievement's conditions counts an
        /// event.
        /// </summary>
        private readonly Dictionary<string, AchievementProgress> progress = new Dictionary<string, AchievementProgress>(StringComparer.Ordinal);

        private void Start()
        {
            // Load is called directly after subscribing, so the state is filled even if no load
            // event fires.
            BaseEvent<SaveGameEvent>.Register(Save);
            BaseEvent<LoadGameEvent>.Register(Load);
            Load();
        }

        protected override void OnDestroy()
        {
            // Without these calls the save and load events would keep calling into this destroyed
            // manager.
            BaseEvent<SaveGameEvent>.Unregister(Save);
            BaseEvent<LoadGameEvent>.Unregister(Load);
            base.OnDestroy();
        }

        private void Save() => SaveUtilities.AddPermKey(SaveKey, ExportSaveData());

        /// <summary>A slot with no saved achievements starts with all of them locked.</summary>
        private void Load()
        {
            AchievementSaveData data = SaveUtilities.LoadPermKey<AchievementSaveData>(SaveKey, null);
            // Clearing first makes a load replace the current state rather than merge with it.
            states.Clear();
            progress.Clear();
            if (data == null)
                return;
            foreach (var pair in data.States)
                states[pair.Key] = pair.Value;
            foreach (var pair in data.ProgressData)
                progress[pair.Key] = pair.Value;
        }

        public IReadOnlyList<AchievementSO> GetAllAchievements() => achievements;

        /// <summary>
        /// Results are appended to the caller's list, which is not cleared first.
        /// </summary>
        public void GetAchievementsByCategory(AchievementCategory category, List<AchievementSO> results)
        {
            foreach (AchievementSO achievement in achievements)
            {
                if (achievement && achievement.Category == category)
                    results.Add(achievement);
            }
        }

        public AchievementState GetState(string achievementId)
        {
            return achievementId != null && states.TryGetValue(achievementId, out AchievementState state) ? state : AchievementState.Locked;
        }

        public AchievementState GetState(AchievementSO achievement) => achievement ? GetState(achievement.AchievementId) : AchievementState.Locked;

        /// <summary>Share of all condition targets reached, 0 to 1; 1 once unlocked.</summary>
        public float GetProgress(AchievementSO achievement)
        {
            if (!achievement)
                return 0f;
            // Unlocked and Displayed both report 1 whatever the stored counts are.
            if (GetState(achievement) != AchievementState.Locked)
                return 1f;

            int reached = 0, total = 0;
            // Dictionary keys cannot be null, so a null id is looked up as the empty string. A
            // missing entry leaves counted null, and every condition then counts 0.
            progress.TryGetValue(achievement.AchievementId ?? string.Empty, out AchievementProgress counted);
            for (int i = 0; i < achievement.Conditions.Count; i++)
            {
                // Targets below 1 count as 1 and counts are capped at the target. For example,
                // targets 3 and 2 with counts 3 and 1 give 4 of 5, which is 0.8.
                int target = Mathf.Max(1, achievement.Conditions[i]?.TargetCount ?? 1);
                int current = counted != null && counted.ConditionProgress.TryGetValue(i, out int value) ? value : 0;
                reached += Mathf.Min(current, target);
                total += target;
            }

            return total > 0 ? (float)reached / total : 0f;
        }

        /// <summary>Counts one occurrence of an event whose value is a string.</summary>
        public void TriggerEvent(string eventName, string value) => Process(eventName, value, 1);

        /// <summary>Counts an event by its amount; zero or less counts nothing.</summary>
        public void TriggerEvent(string eventName, int amount)
        {
            // The null value skips the Target check in Process, so a numeric event counts against
            // every condition with that event name.
            if (amount > 0)
                Process(eventName, null, amount);
        }

        public AchievementSaveData ExportSaveData()
        {
            var data = new AchievementSaveData();
            foreach (var pair in states)
                data.States[pair.Key] = pair.Value;
            foreach (var pair in progress)
                data.ProgressData[pair.Key] = new AchievementProgress { ConditionProgress = new Dictionary<int, int>(pair.Value.ConditionProgress) };
            return data;
        }

        private void Process(string eventName, string value, int amount)
        {
            if (string.IsNullOrEmpty(eventName))
                return;

            bool changed = false;
            foreach (AchievementSO achievement in achievements)
            {
                // Only locked achievements are counted, so an achievement cannot unlock twice or
                // raise the event again.
                if (!achievement || string.IsNullOrEmpty(achievement.AchievementId) || GetState(achievement) != AchievementState.Locked)
                    continue;

                bool counted = false;
                for (int i = 0; i < achievement.Conditions.Count; i++)
                {
                    AchievementSO.Condition condition = achievement.Conditions[i];
                    if (condition == null || !string.Equals(condition.EventName, eventName, StringComparison.Ordinal))
                        continue;

                    // A string event must carry the condition's target; a numeric event carries none.
                    string target = string.IsNullOrEmpty(condition.Target) ? achievement.AchievementId : condition.Target;
                    // A string event counts 1 only when its value equals the target. For example,
                    // a condition targeting "boss" ignores the value "slime".
                    if (value != null && !string.Equals(value, target, StringComparison.Ordinal))
                        continue;

                    if (!progress.TryGetValue(achievement.AchievementId, out AchievementProgress entry))
                        progress[achievement.AchievementId] = entry = new AchievementProgress();
                    entry.ConditionProgress.TryGetValue(i, out int current);
                    // The stored count stops at the target. For example, a count of 2 plus 5 with
                    // a target of 3 stores 3.
                    entry.ConditionProgress[i] = Math.Min(Mathf.Max(1, condition.TargetCount), current + amount);
                    counted = true;
                }

                changed |= counted;

                // Completion is checked only when this event counted, and only after every
                // matching condition has been updated.
                if (counted && IsComplete(achievement))
                {
                    states[achievement.AchievementId] = AchievementState.Unlocked;
                    EventManager.Trigger("Achievement.Unlocked", achievement.AchievementId);
                }
            }

            // Several achievements changing in one call still cause only one save.
            if (changed)
                Save();
        }

        private bool IsComplete(AchievementSO achievement)
        {
            progress.TryGetValue(achievement.AchievementId, out AchievementProgress entry);
            for (int i = 0; i < achievement.Conditions.Count; i++)
            {
                AchievementSO.Condition condition = achievement.Conditions[i];
                // Null conditions are ignored, so they never block completion.
                if (condition == null)
                    continue;
                if (entry == null || !entry.ConditionProgress.TryGetValue(i, out int current) || current < Mathf.Max(1, condition.TargetCount))
                    return false;
            }

            // An achievement with no conditions never completes.
            return achievement.Conditions.Count > 0;
        }
    }
}
