/*
 * Keeps quest configs by trimmed id, a runtime entry per accepted quest and a submission count per
 * id that outlives the entries. Callers accept a quest, feed condition events through
 * ProcessConditionEvent and then submit; CheckCompletion runs after acceptance and after each
 * event pass to move Active quests to Successful, and autoSubmit chains straight into SubmitQuest.
 * Id lookups are ordinal and untrimmed, so ids passed in must match the registered ones exactly.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using TelnoLio.Core;

namespace TelnoLio.Quest
{
    /// <summary>
    /// Holds every quest through its lifecycle: accept makes it Active, condition events move its
    /// progress, meeting every condition makes it Successful (submitted at once when autoSubmit),
    /// and submitting pays its rewards through the registered reward service and makes it TheEnd.
    /// State changes are raised on EventManager as "Quest.Accepted", "Quest.Completed",
    /// "Quest.Submitted" and "Quest.Abandoned" with the quest id.
    /// </summary>
    public class QuestManager : Singleton<QuestManager>
    {
        /// <summary>
        /// Keyed by trimmed questId; a later config with the same id replaces the earlier one.
        /// </summary>
        private readonly Dictionary<string, QuestConfigSO> _questConfigs = new Dictionary<string, QuestConfigSO>(StringComparer.Ordinal);
        /// <summary>
        /// Entries in every state; AcceptQuest drops older entries of the same id, and FindQuest
        /// searches from the end so the newest entry wins.
        /// </summary>
        private readonly List<QuestRuntimeData> _quests = new List<QuestRuntimeData>();
        /// <summary>
        /// Submission counts by id; AbandonQuest and ClearPerRunQuests never touch it, so a
        /// once-submitted quest with no entry still reads as TheEnd.
        /// </summary>
        private readonly Dictionary<string, QuestHistoryData> _history = new Dictionary<string, QuestHistoryData>(StringComparer.Ordinal);
        private readonly List<(QuestCondition, int, int, bool)> _progressCache = new List<(QuestCondition, int, int, bool)>();

        /// <summary>Raised with the quest id whenever a condition gains progress.</summary>
        public event Action<string, QuestCondition> OnConditionProgress;

        /// <summary>Raised with the quest id when a condition reaches its target.</summary>
        public event Action<string, QuestCondition> OnConditionCompleted;

        protected override void Awake()
        {
            base.Awake();
            // A config source must be registered in QuestServiceRegistry before this Awake runs,
            // or no configs exist until RegisterConfig or a later reload.
            ReloadConfigsFromSource();
        }

        public void RegisterConfig(QuestConfigSO config)
        {
            if (config == null || string.IsNullOrWhiteSpace(config.questId))
                return;

            _questConfigs[config.questId.Trim()] = config;
        }

        public void ReloadConfigsFromSource()
        {
            IReadOnlyList<QuestConfigSO> configs = QuestServiceRegistry.ConfigSource?.LoadConfigs();
            // A missing source or a null result keeps the current configs; only a real list
            // replaces them.
            if (configs == null)
                return;

            _questConfigs.Clear();
            foreach (QuestConfigSO config in configs)
                RegisterConfig(config);
        }

        /// <summary>
        /// The latest runtime entry of a quest decides its state; a quest with no entry is TheEnd
        /// when it was ever submitted and Inactive otherwise.
        /// </summary>
        public QuestState GetQuestState(string questId)
        {
            QuestRuntimeData quest = FindQuest(questId);
            if (quest != null)
                return quest.state;

            // A repeatable quest that was submitted, accepted again and then abandoned therefore
            // reads as TheEnd, not Inactive.
            return GetQuestCompletionCount(questId) > 0 ? QuestState.TheEnd : QuestState.Inactive;
        }

        public int GetQuestCompletionCount(string questId)
        {
            return questId != null && _history.TryGetValue(questId, out QuestHistoryData data) ? data.completionCount : 0;
        }

        /// <summary>
        /// Returns the live list, with Successful and TheEnd entries as well as Active ones; it
        /// changes with every accept, abandon, clear or load.
        /// </summary>
        public IReadOnlyList<QuestRuntimeData> GetActiveQuests() => _quests;

        public bool CanAcceptQuest(string questId, out string reason)
        {
            // The id is not trimmed, so " q1" finds no config even when "q1" is registered.
            if (string.IsNullOrWhiteSpace(questId) || !_questConfigs.TryGetValue(questId, out QuestConfigSO config) || config == null)
            {
                reason = "Quest config is not registered.";
                return false;
            }

            QuestState state = GetQuestState(questId);
            if (state == QuestState.Active || state == QuestState.Successful)
            {
                reason = "Quest is already in progress.";
                return false;
            }

            // Only lifecycle None blocks a second acceptance; Repeatable and PerRun quests in
            // TheEnd can be accepted again.
            if (state == QuestState.TheEnd && config.lifecycle == QuestLifecycle.None)
            {
                reason = "Quest has already been submitted.";
                return false;
            }

            reason = string.Empty;
            return true;
        }

        public bool AcceptQuest(string questId)
        {
            if (!CanAcceptQuest(questId, out string reason))
            {
                Debug.LogWarning($"[QuestManager] Cannot accept {questId}. {reason}");
                return false;
            }

            QuestConfigSO config = _questConfigs[questId];
            // Drops the earlier entry, such as a TheEnd one of a repeatable quest, so the new
            // Active entry starts from zero.
            _quests.RemoveAll(quest => quest.questId == questId);
            var runtime = new QuestRuntimeData { questId = questId, state = QuestState.Active };
            for (int i = 0; i < config.Conditions.Count; i++)
                runtime.conditionProgress.Add(0);
            _quests.Add(runtime);

            // Raised before the completion check, so listeners see Accepted before any Completed
            // or Submitted for this quest.
            EventManager.Trigger("Quest.Accepted", questId);
            // A quest whose conditions are already met (or that has none) completes at once.
            CheckCompletion(runtime, config);
            return true;
        }

        public void ProcessConditionEvent(string eventName, ConditionEventData data)
        {
            if (string.IsNullOrWhiteSpace(eventName) || data.Amount <= 0)
                return;

            // Iterates a copy: completing a quest can submit it and accept follow-ups.
            foreach (QuestRuntimeData quest in _quests.ToArray())
            {
                // Successful and TheEnd quests, and quests whose config is not registered, gain no
                // progress.
                if (quest.state != QuestState.Active || !_questConfigs.TryGetValue(quest.questId, out QuestConfigSO config) || config == null)
                    continue;

                List<QuestCondition> conditions = config.Conditions;
                for (int i = 0; i < conditions.Count; i++)
                {
                    QuestCondition condition = conditions[i];
                    if (condition == null || !condition.Matches(eventName, data))
                        continue;

                    // Entries loaded from a save may have fewer slots than the config has
                    // conditions; the missing slots start at zero.
                    EnsureProgressSlots(quest, conditions.Count);
                    int target = condition.GetTargetProgress();
                    if (quest.conditionProgress[i] >= target)
                        continue;

                    // Clamped to the target: with target 3, progress 2 and Amount 5 it becomes 3,
                    // not 7. Every matching condition of the quest gains the whole amount.
                    quest.conditionProgress[i] = Math.Min(target, quest.conditionProgress[i] + data.Amount);
                    OnConditionProgress?.Invoke(quest.questId, condition);
                    if (quest.conditionProgress[i] >= target)
                        OnConditionCompleted?.Invoke(quest.questId, condition);
                }

                // Runs for every Active quest with a config, whether or not anything matched.
                CheckCompletion(quest, config);
            }
        }

        /// <summary>
        /// Pays every reward of a Successful quest, counts the submission in the history and makes
        /// the quest TheEnd. Other states are left unchanged.
        /// </summary>
        public void SubmitQuest(string questId)
        {
            QuestRuntimeData quest = FindQuest(questId);
            // Only the newest entry is checked, so a quest whose newest entry is not Successful
            // cannot be submitted.
            if (quest == null || quest.state != QuestState.Successful)
            {
                Debug.LogWarning($"[QuestManager] Cannot submit {questId}. Quest is not completed.");
                return;
            }

            _questConfigs.TryGetValue(questId, out QuestConfigSO config);
            if (config != null)
            {
                foreach (QuestReward reward in config.Rewards)
                {
                    if (reward == null)
                        continue;

                    IQuestRewardService service = QuestServiceRegistry.RewardService;
                    // With no reward service registered, the reward's own Grant is used.
                    bool granted = service != null ? service.Grant(reward, config) : reward.Grant();
                    // A refused reward is only logged; later rewards are still paid and the quest
                    // still becomes TheEnd.
                    if (!granted)
                        Debug.LogWarning($"[QuestManager] Reward {reward.RewardType} of {questId} was not granted.");
                }
            }

            quest.state = QuestState.TheEnd;
            // The first submission creates the record; each later one adds 1 to its count.
            if (!_history.TryGetValue(questId, out QuestHistoryData history))
                _history[questId] = history = new QuestHistoryData { questId = questId };
            history.completionCount++;
            EventManager.Trigger("Quest.Submitted", questId);
        }

        /// <summary>Drops the progress of an Active or Successful quest.</summary>
        public void AbandonQuest(string questId)
        {
            // Only Active and Successful entries go; TheEnd entries and the history stay, and
            // nothing is raised when nothing was removed.
            int removed = _quests.RemoveAll(quest => quest.questId == questId &&
                                                     (quest.state == QuestState.Active || quest.state == QuestState.Successful));
            if (removed > 0)
                EventManager.Trigger("Quest.Abandoned", questId);
        }

        /// <summary>
        /// (condition, current, target, completed) for each condition of an accepted quest; empty
        /// for any other. The list is reused by the next call.
        /// </summary>
        public IReadOnlyList<(QuestCondition, int, int, bool)> GetConditionProgressCached(string questId)
        {
            _progressCache.Clear();
            QuestRuntimeData quest = FindQuest(questId);
            // No entry or no config gives the empty list; an entry in any state, including TheEnd,
            // counts.
            if (quest == null || !_questConfigs.TryGetValue(questId, out QuestConfigSO config) || config == null)
                return _progressCache;

            // Any state but Active shows every condition as full, since such quests have met them
            // all.
            bool finished = quest.state != QuestState.Active;
            for (int i = 0; i < config.Conditions.Count; i++)
            {
                QuestCondition condition = config.Conditions[i];
                // A null condition gets target 0 and so always reads as completed.
                int target = condition != null ? condition.GetTargetProgress() : 0;
                // For example, saved progress [2] for a config of two conditions of amount 3 gives
                // (c0, 2, 3, false) and (c1, 0, 3, false) while the quest is Active.
                int current = i < quest.conditionProgress.Count ? quest.conditionProgress[i] : 0;
                if (finished)
                    current = Math.Max(current, target);
                _progressCache.Add((condition, current, target, current >= target));
            }

            return _progressCache;
        }

        /// <summary>Removes the entries of PerRun quests that have not been submitted.</summary>
        public void ClearPerRunQuests()
        {
            // Entries with no registered config are kept, since their lifecycle cannot be read.
            _quests.RemoveAll(quest => quest.state != QuestState.TheEnd &&
                                       _questConfigs.TryGetValue(quest.questId, out QuestConfigSO config) &&
                                       config != null && config.lifecycle == QuestLifecycle.PerRun);
        }

        public void ResetToDefault()
        {
            _quests.Clear();
            _history.Clear();
        }

        public QuestSystemSaveData GetSaveData()
        {
            var data = new QuestSystemSaveData();
            foreach (QuestRuntimeData quest in _quests)
            {
                // Entries and their progress lists are copied, so later progress does not change a
                // save already taken.
                data.quests.Add(new QuestRuntimeData
                {
                    questId = quest.questId,
                    state = quest.state,
                    conditionProgress = new List<int>(quest.conditionProgress)
                });
            }

            foreach (QuestHistoryData history in _history.Values)
                data.history.Add(new QuestHistoryData { questId = history.questId, completionCount = history.completionCount });
            return data;
        }

        /// <summary>Replaces the runtime state with the saved one; null resets to default.</summary>
        public void LoadSaveData(QuestSystemSaveData data)
        {
            ResetToDefault();
            if (data == null)
                return;

            if (data.quests != null)
            {
                foreach (QuestRuntimeData quest in data.quests)
                {
                    // Null entries and blank ids are skipped; ids are trimmed to match the config
                    // keys.
                    if (quest == null || string.IsNullOrWhiteSpace(quest.questId))
                        continue;

                    // Duplicate ids are not merged; FindQuest then uses the last one for an id.
                    _quests.Add(new QuestRuntimeData
                    {
                        questId = quest.questId.Trim(),
                        state = quest.state,
                        conditionProgress = quest.conditionProgress != null ? new List<int>(quest.conditionProgress) : new List<int>()
                    });
                }
            }

            if (data.history != null)
            {
                foreach (QuestHistoryData history in data.history)
                {
                    if (history != null && !string.IsNullOrWhiteSpace(history.questId))
                        _history[history.questId.Trim()] = new QuestHistoryData { questId = history.questId.Trim(), completionCount = history.completionCount };
                }
            }
        }

        private QuestRuntimeData FindQuest(string questId)
        {
            for (int i = _quests.Count - 1; i >= 0; i--)
            {
                if (string.Equals(_quests[i].questId, questId, StringComparison.Ordinal))
                    return _quests[i];
            }

            return null;
        }

        private static void EnsureProgressSlots(QuestRuntimeData quest, int count)
        {
            // Only grows the list; extra slots left from a config that lost conditions stay and
            // are ignored by the loops over the config's conditions.
            while (quest.conditionProgress.Count < count)
                quest.conditionProgress.Add(0);
        }

        private void CheckCompletion(QuestRuntimeData quest, QuestConfigSO config)
        {
            // Only Active quests are checked, so this path cannot complete or submit a quest
            // twice.
            if (quest.state != QuestState.Active)
                return;

            EnsureProgressSlots(quest, config.Conditions.Count);
            for (int i = 0; i < config.Conditions.Count; i++)
            {
                QuestCondition condition = config.Conditions[i];
                // Null conditions count as met, so a quest with no non-null conditions becomes
                // Successful at once.
                if (condition != null && quest.conditionProgress[i] < condition.GetTargetProgress())
                    return;
            }

            quest.state = QuestState.Successful;
            EventManager.Trigger("Quest.Completed", quest.questId);
            if (config.autoSubmit)
                SubmitQuest(quest.questId);
        }
    }
}
