/*
 * Connects the quest board service to the game's save and load events and to the POB quest
 * runtime's view list, so saving, loading and quest refreshes each reach QuestBoardService through
 * static handlers that do nothing when no service instance exists. Start registers both event
 * handlers and the nested view, then awaits the service's post-load initialization, and OnDestroy
 * removes the same three registrations.
 */
using System;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO
{
    /// <summary>
    /// 任务板桥接：注册 IPOBQuestView，转发存档/读档，并委派任务板刷新。
    /// ▶ 自定义 IPOBQuestView：复制 BoardQuestView 模式,在 Start 中 RegisterView。
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    public sealed class QuestBoardBridge : PersistentSingleton<QuestBoardBridge>
    {
        /// <summary>
        /// The handlers and the view are registered before the await, so they are in place while
        /// initialization is still pending.
        /// </summary>
        private async void Start()
        {
            BaseEvent<SaveGameEvent>.Register(SaveBoardState);
            BaseEvent<LoadGameEvent>.Register(LoadBoardState);
            POBQuestRuntime.RegisterView(questView);
            if (QuestBoardService.Instance)
                await QuestBoardService.Instance.InitializeAfterQuestStateLoadedAsync();
        }

        private void OnDestroy()
        {
            BaseEvent<SaveGameEvent>.Unregister(SaveBoardState);
            BaseEvent<LoadGameEvent>.Unregister(LoadBoardState);
            POBQuestRuntime.UnregisterView(questView);
        }

        private static void SaveBoardState()
        {
            QuestBoardService.Instance?.SaveToPermKey();
        }

        private static void LoadBoardState()
        {
            QuestBoardService service = QuestBoardService.Instance;
            if (!service)
                return;
            service.LoadFromSave();
            // Slot states are synced right after loading, with the same true argument that a view
            // refresh passes.
            service.SyncSlotStates(true);
        }

        private readonly BoardQuestView questView = new BoardQuestView();

        private sealed class BoardQuestView : IPOBQuestView
        {
            public void Refresh()
            {
                QuestBoardService.Instance?.SyncSlotStates(true);
            }
        }
    }
}
