/*
 * Keeps quest progress in the game's save layer. On start it waits for quest configs, hooks the
 * game save/load events and the quest state and progress events, loads saved quest data, starts
 * the quest signals, and accepts any configured unlock quests, saving if at least one was
 * accepted. After that, each quest accept, complete, submit, abandon or condition-progress event
 * writes the quest manager's save data under one permanent key and flushes dirty saves at once.
 * IsQuestStateLoaded and QuestStateLoaded tell other code when this setup has finished. The static
 * entry points go through the singleton Instance and do nothing without it.
 */
using System;
using Cysharp.Threading.Tasks;
using UnityEngine;
using TelnoLio.Core;
using TelnoLio.Quest;

namespace DALROVO
{
    /// <summary>
    /// POB 유저 저장 레이어(<see cref="SaveUtilities"/>)와 Quest 시스템(<see cref="QuestManager"/>)을 연결하는 브리지.
    /// </summary>
    public class POBQuestBridge : PersistentSingleton<POBQuestBridge>
    {
        /// <summary>
        /// Permanent save key that Save writes and Load reads; both must use the same value or
        /// stored quest data will not be found.
        /// </summary>
        private const string SAVE_KEY = "QuestSystem";
        /// <summary>
        /// The quest manager that currently has OnQuestConditionProgress attached, so
        /// re-registration can detach from an old manager and skip when the manager has not
        /// changed.
        /// </summary>
        private static QuestManager questProgressEventManager;

        /// <summary>Quest 저장 데이터 로드 및 런타임 quest config/instance 동기화 완료 여부.</summary>
        public static bool IsQuestStateLoaded { get; private set; }

        /// <summary>Quest 저장 데이터 로드 및 런타임 동기화 완료 시 1회 발행.</summary>
        public static event Action QuestStateLoaded;

        /// <summary>
        /// Other code cannot await Start, so readiness is signalled through IsQuestStateLoaded and
        /// QuestStateLoaded instead; the finally block sets them even when config loading fails or
        /// an exception is thrown.
        /// </summary>
        private async void Start()
        {
            try
            {
                await POBQuestConfigLoader.EnsureLoadedAsync();
                // On failure it returns before any save or load hooks are registered, yet the
                // finally block still marks state loaded so waiting listeners are released.
                if (!POBQuestConfigLoader.IsLoaded)
                {
                    Debug.LogError($"[POBQuestBridge] Quest configs are not loaded. Save/load registration skipped. {POBQuestConfigLoader.LastError}");
                    return;
                }

                BaseEvent<SaveGameEvent>.Register(SaveQuestState);
                BaseEvent<LoadGameEvent>.Register(LoadQuestState);
                // RegisterQuestStateEvents also attaches the progress handler; the call inside
                // Load then returns early because the manager is unchanged.
                RegisterQuestStateEvents();
                Load();

                POBQuestSignalRuntimeFacade.InitializeSignals();

                int unlocked;
                // Quests accepted automatically here should raise no accepted alerts, so alerts
                // are suppressed until the scope is disposed after the await.
                using (POBQuestNotifier.SuppressAcceptedAlertsScope())
                {
                    unlocked = await ClassTierUnlockEvaluator.AcceptConfiguredQuestUnlocksAsync();
                }
                // When at least one quest was unlocked, the new state is saved and flushed right
                // away instead of waiting for the next game save.
                if (unlocked > 0)
                {
                    SaveQuestState();
                    SaveUtilities.FlushDirtyOnly();
                }
            }
            finally
            {
                // Only the live singleton raises the loaded signal; a duplicate instance must not
                // fire it.
                if (Instance == this)
                    MarkQuestStateLoaded();
            }
        }

        private void OnDestroy()
        {
            // A duplicate instance being destroyed must not tear down the hooks that the live
            // singleton registered.
            if (Instance != this)
                return;

            POBQuestSignalRuntimeFacade.DisposeSignals();
            UnregisterQuestStateEvents();
            BaseEvent<SaveGameEvent>.Unregister(SaveQuestState);
            BaseEvent<LoadGameEvent>.Unregister(LoadQuestState);
            IsQuestStateLoaded = false;
            // Dropping all subscribers keeps them from being invoked after this bridge is gone.
            QuestStateLoaded = null;
        }

        public static void SaveQuestState()
        {
            Instance?.Save();
        }

        /// <summary>
        /// Runs on LoadGameEvent: it re-reads saved data and raises QuestStateLoaded again, so
        /// subscribers can be called more than once in a session.
        /// </summary>
        public static void LoadQuestState()
        {
            if (Instance == null)
                return;

            Instance.Load();
            Instance.MarkQuestStateLoaded();
        }

        /// <summary>
        /// Clears per-run quests first and then saves, so the cleared state replaces the stored
        /// one.
        /// </summary>
        public static void ClearPerRunQuestState()
        {
            QuestManager.Instance?.ClearPerRunQuests();
            SaveQuestState();
        }

        /// <summary>
        /// 퀘스트 저장 데이터를 POB 저장소에 저장합니다.
        /// </summary>
        public void Save()
        {
            // Without a quest manager the data is null and nothing is written, which leaves the
            // stored data in place; analytics state is still saved.
            var saveData = QuestManager.Instance?.GetSaveData();
            if (saveData != null)
                SaveUtilities.AddPermKey(SAVE_KEY, saveData);
            POBQuestAnalytics.SaveState();
        }

        /// <summary>
        /// POB 저장소에서 퀘스트 저장 데이터를 불러옵니다.
        /// </summary>
        public void Load()
        {
            // A missing key gives null, which is handed to the manager as it is.
            var saveData = SaveUtilities.LoadPermKey<QuestSystemSaveData>(SAVE_KEY, null);
            QuestManager.Instance?.LoadSaveData(saveData);
            POBQuestAnalytics.LoadAndReconcile(QuestManager.Instance);
            // The manager instance may have changed since the last registration, so the progress
            // handler is moved to the current one before the views refresh.
            RegisterQuestProgressEvents();
            POBQuestRuntime.RefreshAllQuestViews();
        }

        private static void RegisterQuestStateEvents()
        {
            EventManager.Subscribe<string>("Quest.Accepted", OnQuestAccepted);
            EventManager.Subscribe<string>("Quest.Completed", OnQuestCompleted);
            EventManager.Subscribe<string>("Quest.Submitted", OnQuestSubmitted);
            EventManager.Subscribe<string>("Quest.Abandoned", OnQuestAbandoned);
            RegisterQuestProgressEvents();
        }

        private static void UnregisterQuestStateEvents()
        {
            EventManager.Unsubscribe<string>("Quest.Accepted", OnQuestAccepted);
            EventManager.Unsubscribe<string>("Quest.Completed", OnQuestCompleted);
            EventManager.Unsubscribe<string>("Quest.Submitted", OnQuestSubmitted);
            EventManager.Unsubscribe<string>("Quest.Abandoned", OnQuestAbandoned);
            UnregisterQuestProgressEvents();
        }

        private static void RegisterQuestProgressEvents()
        {
            var manager = QuestManager.Instance;
            // Returning on the same manager keeps the handler from being attached twice; a
            // different manager first has the old one detached.
            if (manager == null || manager == questProgressEventManager)
                return;

            UnregisterQuestProgressEvents();
            manager.OnConditionProgress += OnQuestConditionProgress;
            questProgressEventManager = manager;
        }

        private static void UnregisterQuestProgressEvents()
        {
            if (questProgressEventManager == null)
                return;

            questProgressEventManager.OnConditionProgress -= OnQuestConditionProgress;
            questProgressEventManager = null;
        }

        private static void OnQuestAccepted(string questId)
        {
            OnQuestStateChanged(questId, "quest_started");
        }

        private static void OnQuestCompleted(string questId)
        {
            OnQuestStateChanged(questId, "quest_completed");
        }

        private static void OnQuestSubmitted(string questId)
        {
            OnQuestStateChanged(questId, "quest_submitted");
        }

        private static void OnQuestAbandoned(string questId)
        {
            OnQuestStateChanged(questId, "quest_abandoned");
        }

        /// <summary>
        /// Shared path for the four state events: it records the analytics transition, saves and
        /// flushes, and then retries queued analytics events.
        /// </summary>
        private static void OnQuestStateChanged(string questId, string eventName)
        {
            if (Instance == null)
                return;

            POBQuestAnalytics.RecordStateTransition(questId, eventName);
            SaveQuestState();
            SaveUtilities.FlushDirtyOnly();
            POBQuestAnalytics.RetryPendingEvents();
        }

        private static void OnQuestConditionProgress(string questId, QuestCondition condition)
        {
            if (Instance == null)
                return;

            // Each condition progress step saves and flushes at once, so frequent progress means
            // frequent writes.
            SaveQuestState();
            SaveUtilities.FlushDirtyOnly();
        }

        private void MarkQuestStateLoaded()
        {
            IsQuestStateLoaded = true;
            QuestStateLoaded?.Invoke();
        }
    }
}
