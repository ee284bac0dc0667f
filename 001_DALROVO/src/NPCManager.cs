/*
 * Keeps per-save-slot NPC relationship scores and dialogue history, decides which registered NPCs
 * are shown, and chooses the entry point of each NPC conversation. Relationship and seen-dialogue
 * data are loaded from the current slot, reloaded when a slot-switch event fires, cleared when the
 * current slot is deleted, and written back through SaveUtilities permanent keys. NPCs register
 * under the room that is current when they register; registration and room entry re-check unlock
 * conditions and rebuild that NPC's dialogue pool from the DialogueConfig conditions. Starting a
 * conversation awaits panel and Dialogue System readiness, rebuilds the pool, picks a
 * highest-priority entry at random, then records it as seen or as recently looped. Most read and
 * write paths call EnsureLoadedForCurrentSlot first, so the cached dictionaries follow the slot
 * index stored in _loadedSlotIndex.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using PixelCrushers.DialogueSystem;
using DALROVO.POBUtilities;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Other code reaches the single instance through MonoSingleton&lt;NPCManager&gt;.Instance; the
    /// static slot handlers do nothing while no instance exists.
    /// </summary>
    public class NPCManager : MonoSingleton<NPCManager>
    {
        /// <summary>
        /// Actor name to relationship score, clamped to -999..999 by ChangeRelationship. Having a
        /// key at all, even with value 0 or below, is what CheckNPCUnlockCondition treats as
        /// already unlocked.
        /// </summary>
        public Dictionary<string, int> NPCRelationship = new Dictionary<string, int>();

        /// <summary>
        /// Keyed by NPC data asset name. It holds the StartIDs of non-persistent dialogues already
        /// played, is saved under the history key, keeps those IDs out of every later pool, and
        /// supplies the IDs that Preconditions require.
        /// </summary>
        private Dictionary<string, HashSet<int>> dialogueHistory = new Dictionary<string, HashSet<int>>(); // 之前讓npc發生過的對話
        /// <summary>
        /// Per data name, the StartIDs of persistent dialogues played recently, oldest first,
        /// capped by PersistentLoopAmount. It lives only in memory and is cleared on every reload.
        /// </summary>
        private Dictionary<string, List<int>> persistentHistory = new Dictionary<string, List<int>>();
        /// <summary>
        /// Per data name, the StartIDs that currently pass all conditions; each UpdateDialoguePool
        /// call rebuilds the set from scratch.
        /// </summary>
        private Dictionary<string, HashSet<int>> dialoguePools = new Dictionary<string, HashSet<int>>();
        /// <summary>
        /// Room name to the NPCs registered while that room was current. Destroyed entries are
        /// pruned before states are refreshed.
        /// </summary>
        private Dictionary<string, List<NPCPickup>> NPCInfo = new Dictionary<string, List<NPCPickup>>();

        /// <summary>
        /// Raised with the actor name after each ChangeRelationship that gets past the empty-actor
        /// check, before the new value is saved.
        /// </summary>
        public event Action<string> OnRelationshipChange;

        private bool debug = false;
        private bool debugNew = false;
        /// <summary>
        /// Slot index the cached dictionaries were loaded from; EnsureLoadedForCurrentSlot reloads
        /// whenever it differs from SaveUtilities.CurrentSlotIndex. It is static so the static
        /// delete handler can reset it.
        /// </summary>
        private static int _loadedSlotIndex = -1;

        /// <summary>
        /// Coroutine that auto-advances the current alert conversation, kept so that an alert for a
        /// different conversant can stop it.
        /// </summary>
        Coroutine alertCoroutine;

        /// <summary>
        /// Shared config whose Conditions list holds every NPC's dialogue conditions; each use
        /// filters it by DataName.
        /// </summary>
        public static DialogueConfig dialogueConfig => ConfigInitSingleton<DialogueConfig>.Current;
        static List<DialogueCondition> allDialoguePools => dialogueConfig.Conditions;

        // ES3 keys
        static string history => nameof(dialogueHistory);
        /// <summary>
        /// The history key is produced by nameof(dialogueHistory), so renaming that field changes
        /// the stored key. The relationship key is a fixed string.
        /// </summary>
        static string relationship => "npcRelationship";

        /// <summary>
        /// Runs once for the type, before any instance exists, so slot events are handled even
        /// before Awake; the handlers look up the instance at the moment they are called.
        /// </summary>
        static NPCManager()
        {
            BaseEvent<SlotSwitchedEvent, int>.Register(OnSlotSwitched);
            BaseEvent<SlotDeletedEvent, int>.Register(OnSlotDeleted);
        }

        protected override void Awake()
        {
            base.Awake();
            // Loads slot data before subscribing to room entry. OnDestroy removes the same
            // handler.
            Init();
            POBSceneManager.OnBeforeEnterRoom += UpdateAllNpcStatesInCurrentRoomWithArc;
        }

        void Init()
        {
            // Order matters: migration inspects the counts that were just loaded, so it must run
            // after ReloadFromSlotData. NPCInfo is emptied so no registrations survive from before
            // initialisation.
            ReloadFromSlotData();
            MigrateLegacyNPCData();
            NPCInfo.Clear();
        }

        /// <summary>
        /// 從槽位資料重新載入所有 NPC 相關資料。
        /// 在 Awake 初始化和切換存檔時都會呼叫。
        /// </summary>
        void ReloadFromSlotData()
        {
            // Without a slot file both saved dictionaries start empty. In both branches the
            // in-memory pools and loop history are cleared and the slot index is recorded, so
            // EnsureLoadedForCurrentSlot skips reloading until the slot changes.
            if (!SaveUtilities.SlotFileExists())
            {
                NPCRelationship = new Dictionary<string, int>();
                dialogueHistory = new Dictionary<string, HashSet<int>>();
            }
            else
            {
                NPCRelationship = SaveUtilities.LoadPermKey(relationship, new Dictionary<string, int>());
                dialogueHistory = SaveUtilities.LoadPermKey(history, new Dictionary<string, HashSet<int>>());
            }
            persistentHistory.Clear();
            dialoguePools.Clear();
            _loadedSlotIndex = SaveUtilities.CurrentSlotIndex;
        }

        /// <summary>
        /// Copies NPC data that was stored with the slot's ES3 settings through ES3Compat into the
        /// permanent keys, but only when the slot has a save and no NPC data; write-protected slots
        /// are skipped. Each dictionary is adopted and flushed only when it is non-empty, so an
        /// empty legacy entry leaves the freshly loaded empty dictionary in place.
        /// </summary>
        void MigrateLegacyNPCData()
        {
            if (SaveUtilities.IsCurrentSlotWriteProtected)
                return;

            // 讀檔後仍舊是預設空物件 → 代表當前槽位沒有 NPC 存檔，嘗試從 Backups.es3 遷移
            // 用 Count == 0 而非 null 判定：Load 永遠不回 null（沒存檔就給空容器）
            // 必須讀當前 slot 的設定（ThreadSafeAPI = true），否則 UseFasterSerialization 會報錯。
            if (!ShouldMigrateLegacyNPCData(
                    NPCRelationship.Count,
                    dialogueHistory.Count,
                    SaveUtilities.HasSaveInSlot(SaveUtilities.CurrentSlotIndex)))
            {
                return;
            }

            var legacyRelationship = ES3Compat.Load<Dictionary<string, int>>(
                relationship, new Dictionary<string, int>(), SaveUtilities.SlotSettings);
            if (legacyRelationship.Count > 0)
            {
                NPCRelationship = legacyRelationship;
                SaveUtilities.AddPermKeyAndFlush(relationship, NPCRelationship);
            }

            var legacyHistory = ES3Compat.Load<Dictionary<string, HashSet<int>>>(
                history, new Dictionary<string, HashSet<int>>(), SaveUtilities.SlotSettings);
            if (legacyHistory.Count > 0)
            {
                dialogueHistory = legacyHistory;
                SaveUtilities.AddPermKeyAndFlush(history, dialogueHistory);
            }
        }

        /// <summary>
        /// Example: counts 0 and 0 with a save in the slot give true; a relationship count of 3, or
        /// no save in the slot, gives false.
        /// </summary>
        static bool ShouldMigrateLegacyNPCData(int relationshipCount, int historyCount, bool hasSaveInSlot)
        {
            // 只有當目前槽位真的沒有 NPC 資料，且這個槽位已經有存檔時，才嘗試遷移舊資料。
            if (relationshipCount > 0 || historyCount > 0)
                return false;
            if (!hasSaveInSlot)
                return false;
            return true;
        }

        void OnDestroy()
        {
            POBSceneManager.OnBeforeEnterRoom -= UpdateAllNpcStatesInCurrentRoomWithArc;
        }

        /// <summary>
        /// 由槽位切換事件 (OnSlotSwitched) 驅動，直接重新載入對應槽位的 NPC 資料。
        /// 不再需要 dry-run 時重複組一份快照 slot，直接動態讀。
        /// </summary>
        static void OnSlotSwitched(int newSlotIndex)
        {
            // A dry-run switch changes nothing here. An existing instance reloads and re-evaluates
            // its registered NPCs; with no instance, the next Awake loads whichever slot is
            // current by then.
            if (SaveUtilities.SlotSwitchDryRun)
                return;

            if (MonoSingleton<NPCManager>.Instance != null)
            {
                MonoSingleton<NPCManager>.Instance.ReloadFromSlotAndRefreshRuntimeState();
            }
        }

        static void OnSlotDeleted(int deletedSlotIndex)
        {
            // Deleting any slot other than the current one leaves the cache alone.
            if (SaveUtilities.SlotSwitchDryRun ||
                deletedSlotIndex != SaveUtilities.CurrentSlotIndex)
                return;

            // Resetting the index makes the next EnsureLoadedForCurrentSlot reload, unless the
            // current index happens to equal this value.
            _loadedSlotIndex = -1;

            if (MonoSingleton<NPCManager>.Instance != null)
            {
                // The dictionaries are cleared in place rather than replaced, so they stay the
                // same objects.
                MonoSingleton<NPCManager>.Instance.NPCRelationship.Clear();
                MonoSingleton<NPCManager>.Instance.dialogueHistory.Clear();
                MonoSingleton<NPCManager>.Instance.persistentHistory.Clear();
                MonoSingleton<NPCManager>.Instance.dialoguePools.Clear();
            }
        }

        /// <summary>
        /// Walks every room, not only the current one, and calls UpdateNPCState with ignoreActive
        /// false. NPCs whose unlock no longer holds under the newly loaded slot are therefore
        /// hidden, unless they have an OwnerCore.
        /// </summary>
        void RefreshRegisteredNpcStates()
        {
            foreach (var room in NPCInfo.Values)
            {
                if (room == null)
                    continue;

                // 切回主選單會清掉舊 scene 的 NPC，追蹤表需要同步移除不存在的物件。
                // Unity 優先使用自訂的 UnityEngine.Object 判空，保留原始物件也能安全比對。
                room.RemoveAll(npc => !npc);

                // 重新檢查顯示條件
                foreach (var npc in room)
                    UpdateNPCState(npc);
            }
        }

        /// <summary>
        /// 使用目前槽位重新載入 NPC 資料，並刷新已存在 NPC
        /// </summary>
        void ReloadFromSlotAndRefreshRuntimeState()
        {
            ReloadFromSlotData();
            RefreshRegisteredNpcStates();
        }

        /// <summary>
        /// 使用目前槽位的 NPC 記憶重新刷新，常用於還原選中的存檔
        /// </summary>
        public void ForceReloadFromCurrentSlot()
        {
            ReloadFromSlotAndRefreshRuntimeState();
        }

        /// <summary>
        /// 讀取前確認快取已切到目前槽位；務必只用在真正查詢
        /// 路徑（如遊戲開始判斷可否提供繼續選項），不要在每幀的寫入路徑呼叫，
        /// 以保留切槽時快存記憶體供下次快速切回。
        /// </summary>
        public void EnsureSlotSynchronizedForRead()
        {
            EnsureLoadedForCurrentSlot();
        }

        /// <summary>
        /// Costs a single comparison while the slot is unchanged, so calling it on every query is
        /// cheap.
        /// </summary>
        void EnsureLoadedForCurrentSlot()
        {
            if (_loadedSlotIndex == SaveUtilities.CurrentSlotIndex)
                return;

            ReloadFromSlotData();
        }

        /// <summary>
        /// Adds the NPC to the list for the room that is current at call time and ignores
        /// duplicates. It passes ignoreActive true, so registering never toggles the parent's
        /// active state, but it can still unlock the NPC and refresh its pool and new-conversation
        /// icon.
        /// </summary>
        public void RegisterNPC(NPCPickup npc)
        {
            EnsureLoadedForCurrentSlot();
            string roomName = POBSceneManager.CurrentRoomName;
            if (!NPCInfo.ContainsKey(roomName))
                NPCInfo[roomName] = new List<NPCPickup>();

            if (!NPCInfo[roomName].Contains(npc))
                NPCInfo[roomName].Add(npc);

            UpdateNPCState(npc, true);
        }

        /// <summary>
        /// Removes the NPC from every room list; the lists themselves stay, even when they become
        /// empty.
        /// </summary>
        public void UnregisterNPC(NPCPickup npc)
        {
            foreach (var pair in NPCInfo)
                pair.Value.Remove(npc);
        }

        /// <summary>
        /// Called before entering a room and refreshes only the NPCs registered under that room
        /// name.
        /// </summary>
        void UpdateAllNpcStatesInCurrentRoomWithArc(LevelType level, RoomConfig room, int totalRoom, string roomName)
        {
            if (NPCInfo.TryGetValue(roomName,out var npcList))
            {
                npcList.RemoveAll(npc => !npc);

                // In endless rooms and shops, visibility is not taken from the unlock check: NPCs
                // without an OwnerCore are forced active. In every other room type, the unlock
                // check decides visibility.
                bool shouldShow = POBSceneManager.CurrentRoomType is RoomType.EndlessRoom or RoomType.Shop;
                foreach (var npc in npcList)
                {
                    UpdateNPCState(npc, shouldShow);
                    if (shouldShow && !npc.OwnerCore)
                        npc.Parent.SetActive(true);
                }
            }
        }

        void UpdateNPCState(NPCPickup npc, bool ignoreActive = false)
        {
            if (!npc)
            {
                Debug.LogError("[NPCManager] Unexpected null NPC after cleanup - this indicates a bug");
                return;
            }

            if (!npc.Data)
            {
                Debug.LogWarning(npc.name + " no npcData");
                return;
            }

            // DefaultNPC short-circuits the unlock check, so a default NPC never gets a
            // relationship entry or an alert from it.
            bool shouldShow = npc.Data.DefaultNPC || CheckNPCUnlockCondition(npc.Data);

            // NPCs with an OwnerCore are never activated or deactivated here.
            if (!npc.OwnerCore && !ignoreActive)
                npc.Parent.SetActive(shouldShow);

            // The pool is rebuilt against the player's core with non-reaction conditions only.
            if (shouldShow)
                UpdateDialoguePool(npc, Player.Instance.Core, false);
        }

        bool CheckNPCUnlockCondition(NPCDataSO data)
        {
            EnsureLoadedForCurrentSlot();
            GameProgressManager.EnsureLoadedForCurrentSlot();

            if (string.IsNullOrEmpty(data.Actor))
            {
                Debug.LogWarning(data.name + " actor null!");
                return false; // 如果 actor 為空，不應該發展關係
            }

            // Any existing entry counts as unlocked, so unlock progress is only evaluated until
            // the first success.
            if (NPCRelationship.ContainsKey(data.Actor))
            {
                return true;
            }

            bool meetCondition = GameProgressManager.CheckProgress(data.UnlockInfo);

            if (meetCondition)
            {
                // A change of 0 creates the entry at 0 and saves it with a flush, so the unlock
                // persists and the alert appears only once.
                ChangeRelationship(data.Actor, 0);
                LocalizationUtilities.ShowNPCAlert(data.Actor); // 顯示警示對話
            }

            return meetCondition;
        }

        /// <summary>
        /// Fire-and-forget wrapper: failures are only logged and the boolean result is discarded.
        /// </summary>
        public void StartAlertDialogue(Transform conversant, DialoguePanelType panelType, string conversation, int id, float delay) =>
            StartAlertDialogueAsync(conversant, panelType, conversation, id, delay).Forget();

        /// <summary>
        /// Each alert request increments this counter. A request that sees a newer value after an
        /// await gives up, so only the latest of overlapping requests starts.
        /// </summary>
        int alertStartVersion;

        /// <summary>
        /// 將變數聲明和 StartConversation 分開。若將兩者合併，可能會遇到 Dialogue System stale runtime 問題。
        /// </summary>
        public async UniTask<bool> StartAlertDialogueAsync(Transform conversant, DialoguePanelType panelType, string conversation, int id, float delay)
        {
            int alertVersion = ++alertStartVersion;
            var panelManager = MonoSingleton<PanelManager>.Instance;
            if (!panelManager)
            {
                Debug.LogError("[NPCManager] Cannot start alert dialogue before PanelManager is ready.");
                return false;
            }

            if (!conversant)
            {
                Debug.LogError("[NPCManager] Cannot start alert dialogue without a conversant.");
                return false;
            }

            // Any active conversation is stopped first. The old alert coroutine is stopped only
            // when the current conversant differs; if it is still the same conversant, nothing new
            // starts.
            if (DialogueManager.isConversationActive)
                DialogueManager.StopConversation();
            if (DialogueManager.currentConversant != conversant && alertCoroutine != null)
            {
                StopCoroutine(alertCoroutine);
                alertCoroutine = null;
            }

            if (DialogueManager.currentConversant == conversant)
                return false;

            bool panelRegistered;
            try
            {
                panelRegistered = await panelManager.EnsureRegisteredPanelAsync(POBPanelKey.Dialogue);
            }
            catch (Exception e)
            {
                Debug.LogError("[NPCManager] Failed to prepare alert Dialogue panel: " + e.Message);
                return false;
            }
            if (!panelRegistered)
            {
                Debug.LogError("[NPCManager] Alert Dialogue panel could not be registered.");
                return false;
            }

            // Checked again after each await, because a newer alert may have been requested or the
            // conversant destroyed in the meantime.
            if (alertVersion != alertStartVersion || !conversant)
                return false;

            var dialogueController = MonoSingleton<DialogueController>.Instance;
            if (!dialogueController)
            {
                Debug.LogError("[NPCManager] DialogueController is not ready after alert Dialogue panel registration.");
                return false;
            }

            if (!await dialogueController.EnsureDialogueSystemReadyAsync())
                return false;

            if (alertVersion != alertStartVersion || !conversant)
                return false;

            if (!dialogueController.TryPrepareDialoguePanel(panelType, out var dialoguePanel))
            {
                Debug.LogError($"[NPCManager] {panelType} Dialogue panel is not available.");
                return false;
            }

            alertCoroutine = StartCoroutine(AutoAdvanceDialogue(conversant, dialoguePanel, delay, conversation, id));
            return true;
        }

        /// <summary>
        /// Starts the conversation with the conversant as both actor and conversant, at entry id.
        /// It then presses Continue every autoAdvanceDelay seconds until the conversation ends, and
        /// stops early if the panel is destroyed.
        /// </summary>
        IEnumerator AutoAdvanceDialogue(Transform conversant, StandardDialogueUI dialoguePanel, float autoAdvanceDelay, string conversation, int id)
        {
            DialogueManager.StartConversation(conversation, conversant, conversant, id);

            while (DialogueManager.isConversationActive)
            {
                yield return new WaitForSeconds(autoAdvanceDelay);
                if (!dialoguePanel)
                    yield break;
                dialoguePanel.OnContinue();
            }
        }

        /// <summary>
        /// Example: old value 995 with change +10 clamps to 999; an actor with no entry starts from
        /// 0, so a change of -5 stores -5.
        /// </summary>
        public void ChangeRelationship(string actor, int change, bool flush = true)
        {
            EnsureLoadedForCurrentSlot();

            if (string.IsNullOrEmpty(actor))
            {
                Debug.LogWarning("Actor is null or empty!");
                return;
            }
            int oldValue = NPCRelationship.GetValueOrDefault(actor, 0);
            int newValue = Mathf.Clamp(oldValue + change, -999, 999);
            NPCRelationship[actor] = newValue;
            OnRelationshipChange?.Invoke(actor);
            // The permanent key is updated even when flush is false; only the full save-and-flush
            // step is skipped.
            SaveRelationship();
            if (flush)
                SaveUtilities.SaveGameAndFlush(true);
        }

        void SaveRelationship() => SaveUtilities.AddPermKey(relationship, NPCRelationship);

        public void StartNormalConversation(NPCPickup pickup, Transform actor, DALROVO.CoreSystem.Core interactCore, bool isReaction) =>
            StartNormalConversationAsync(pickup, actor, interactCore, isReaction).Forget();

        /// <summary>
        /// 將變數聲明和 StartConversation 分開。若將兩者合併，可能會遇到 Dialogue System stale runtime 問題。
        /// </summary>
        public async UniTask<bool> StartNormalConversationAsync(NPCPickup pickup, Transform actor, DALROVO.CoreSystem.Core interactCore, bool isReaction)
        {
            var panelManager = MonoSingleton<PanelManager>.Instance;
            if (!panelManager)
            {
                Debug.LogError("[NPCManager] Cannot start NPC conversation before PanelManager is ready.");
                return false;
            }

            if (!pickup || !actor || !interactCore)
            {
                Debug.LogError("[NPCManager] Cannot start NPC conversation with missing pickup, actor, or core.");
                return false;
            }

            bool panelRegistered;
            try
            {
                panelRegistered = await panelManager.EnsureRegisteredPanelAsync(POBPanelKey.Dialogue);
            }
            catch (Exception e)
            {
                Debug.LogError("[NPCManager] Failed to prepare Dialogue panel: " + e.Message);
                return false;
            }
            if (!panelRegistered)
            {
                Debug.LogError("[NPCManager] Dialogue panel could not be registered.");
                return false;
            }

            // Checked again after the await, because the pickup may have been disabled or
            // destroyed while the panel was being registered.
            if (!pickup || !pickup.isActiveAndEnabled || !actor || !interactCore)
                return false;

            var dialogueController = MonoSingleton<DialogueController>.Instance;
            if (!dialogueController)
            {
                Debug.LogError("[NPCManager] DialogueController is not ready after Dialogue panel registration.");
                return false;
            }
            if (!await dialogueController.EnsureDialogueSystemReadyAsync())
                return false;

            if (!dialogueController.TryPrepareDialoguePanel(DialoguePanelType.Normal, out _))
            {
                Debug.LogError("[NPCManager] Normal Dialogue panel is not available.");
                return false;
            }

            var npcData = pickup.Data;
            if (!npcData)
            {
                Debug.LogError($"[NPCManager] {pickup.name} has no NPC data.");
                return false;
            }

            // The slot must be loaded before the pool is built, because the pool reads
            // relationships and seen history.
            EnsureLoadedForCurrentSlot();
            if (PixelCrushers.DialogueSystem.DialogueManager.isConversationActive)
                PixelCrushers.DialogueSystem.DialogueManager.StopConversation();
            UpdateDialoguePool(pickup, interactCore, isReaction);
            var selectedDialogue = SelectDialogueFromPool(npcData.name);
            // With an empty pool, -1 starts the conversation from its beginning.
            int startID = selectedDialogue?.StartID ?? -1;

            panelManager.OpenRegisteredPanel(POBPanelKey.Dialogue);
            DialogueManager.StartConversation(npcData.Conversation, actor, interactCore.transform, startID);
            // Records whether the selected entry itself started. If only the retry from -1
            // succeeds, the selection is not committed, so it stays available.
            bool conversationStarted = DialogueManager.isConversationActive;
            if (!DialogueManager.isConversationActive && startID >= 0)
            {
                Debug.LogWarning($"[NPCManager] Dialogue entry {npcData.Conversation}:{startID} had no valid state; retrying from the conversation start.");
                DialogueManager.StartConversation(npcData.Conversation, actor, interactCore.transform, -1);
            }

            if (!DialogueManager.isConversationActive)
            {
                Debug.LogError($"[NPCManager] Dialogue {npcData.Conversation} has no valid state for {npcData.Actor}; closing the empty panel.");
                panelManager.ClosePanel(POBPanelKey.Dialogue);
                return false;
            }

            if (conversationStarted && selectedDialogue != null)
                CommitDialogueSelection(npcData.name, selectedDialogue.Value);
            // History is saved and flushed on every successful start, even when nothing was
            // committed.
            SaveUtilities.AddPermKeyAndFlush(history, dialogueHistory);
            return true;
        }

        /// <summary>
        /// Example: NPC data "A" has conditions with StartIDs 10 (seen), 11 (in the recent loop)
        /// and 12. The first pass considers only 12. If 12 fails its checks, the fallback tests 11
        /// and 12 again, so a recently looped persistent dialogue can repeat rather than leave the
        /// pool empty.
        /// </summary>
        void UpdateDialoguePool(NPCPickup pickup, DALROVO.CoreSystem.Core interactCore, bool isReaction)
        {
            string dataName = pickup.Data.name;
            var historyIds = dialogueHistory.GetOrAdd(dataName, () => new HashSet<int>());
            var recentIds = persistentHistory.GetOrAdd(dataName, () => new List<int>());

            var availableStartIDs = allDialoguePools
                .Where(c => c.DataName == dataName)
                .Where(c => !historyIds.Contains(c.StartID))
                .Where(c => !recentIds.Contains(c.StartID))
                .ToList();

            dialoguePools[dataName] = new HashSet<int>();
            foreach (var condition in availableStartIDs)
            {
                if (IsConditionSatisfied(pickup, condition, interactCore, isReaction))
                {
                    dialoguePools[dataName].Add(condition.StartID);
                }
            }

            // Fallback: If the pool is empty after adding unique dialogues,
            // try adding from the persistent history.
            if (dialoguePools[dataName].Count == 0)
            {
                var persistentAvailableStartIDs = allDialoguePools
                    .Where(c => c.DataName == dataName)
                    .Where(c => !historyIds.Contains(c.StartID)) // Only check the unique history
                    .ToList();

                foreach (var condition in persistentAvailableStartIDs)
                {
                    if (IsConditionSatisfied(pickup, condition, interactCore, isReaction))
                    {
                        dialoguePools[dataName].Add(condition.StartID);
                    }
                }
            }
            // The icon is on only if the pool holds at least one non-persistent dialogue.
            pickup.SetNewConversationIcon(CheckForNewConversation(pickup));
        }

        bool CheckForNewConversation(NPCPickup pickup)
        {
            string dataName = pickup.Data.name;
            if (!dialoguePools.TryGetValue(dataName, out var pool) || pool.Count == 0)
                return false;
            foreach (int startID in pool)
            {
                foreach (var dialogue in allDialoguePools)
                {
                    // Matches on both StartID and DataName, because StartIDs are only meaningful
                    // within one NPC's conditions.
                    if (dialogue.StartID == startID && dialogue.DataName == dataName && !dialogue.Persistent)
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Example: a pool {3, 5, 8} with priorities 2, 5 and 5 picks 5 or 8 with equal chance;
        /// Random.Range with int bounds excludes the upper bound, so every index in the list can be
        /// chosen.
        /// </summary>
        DialogueCondition? SelectDialogueFromPool(string dataName)
        {
            if (!dialoguePools.ContainsKey(dataName) || dialoguePools[dataName].Count == 0)
                return null;

            // 找出最高優先級
            var prioritizedDialogues = dialoguePools[dataName]
                .Select(id => allDialoguePools.FirstOrDefault(d => d.StartID == id && d.DataName == dataName))
                .OrderByDescending(d => d.Priority)
                .ToList();

            if (!prioritizedDialogues.Any())
                return null;

            int highestPriority = prioritizedDialogues.First().Priority;

            // 收集所有最高優先級的對話
            var highestPriorityDialogues = prioritizedDialogues
                .Where(d => d.Priority == highestPriority)
                .ToList();

            // 最高優先級中隨機選擇
            int randomIndex = UnityEngine.Random.Range(0, highestPriorityDialogues.Count);
            return highestPriorityDialogues[randomIndex];
        }

        /// <summary>
        /// A non-persistent dialogue moves from the pool into dialogueHistory and is never offered
        /// again. A persistent one only joins the recent-loop list.
        /// </summary>
        void CommitDialogueSelection(string dataName, DialogueCondition selectedDialogue)
        {
            if (!selectedDialogue.Persistent)
            {
                RemoveDialogueFromPool(dataName, selectedDialogue.StartID);
                return;
            }

            UpdatePersistentHistory(dataName, selectedDialogue.StartID);
        }

        void UpdatePersistentHistory(string dataName, int selectedStartID)
        {
            // This local shadows the field of the same name and refers to the persistent loop
            // list.
            var dialogueHistory = persistentHistory.GetOrAdd(dataName, () => new List<int>());

            if (!dialogueHistory.Contains(selectedStartID))
            {
                dialogueHistory.Add(selectedStartID);
            }

            // Example: with PersistentLoopAmount 2 and list [4, 7], playing 9 gives [4, 7, 9],
            // then 4 is dropped, leaving [7, 9]. At most one entry is removed per call.
            if (dialogueHistory.Count > dialogueConfig.PersistentLoopAmount)
            {
                dialogueHistory.RemoveAt(0); // 移除最早的一條
            }
        }

        void RemoveDialogueFromPool(string dataName, int selectedStartID)
        {
            if (!dialoguePools.TryGetValue(dataName, out var pool))
                return;

            // Only IDs that were actually in the pool are recorded; if removal fails, history is
            // left unchanged.
            if (!pool.Remove(selectedStartID))
                return;

            if (!dialogueHistory.TryGetValue(dataName, out var history))
            {
                history = new HashSet<int>();
                dialogueHistory[dataName] = history;
            }

            history.Add(selectedStartID);
        }

        /// <summary>
        /// Checks run in order and the first failure returns false.
        /// </summary>
        bool IsConditionSatisfied(NPCPickup pickup, DialogueCondition condition, DALROVO.CoreSystem.Core interactCore, bool isReaction)
        {
            EnsureLoadedForCurrentSlot();

            var data = pickup.Data;

            // If label does not match, skip
            if (condition.IsReaction != isReaction)
                return false;

            // Every listed precondition ID must be in this NPC's seen history; an NPC with no
            // history fails any condition that has preconditions.
            if (condition.Preconditions is { Length: > 0 })
            {
                if (!dialogueHistory.TryGetValue(data.name, out var seenDialogue))
                    return false;

                foreach (int preconditionId in condition.Preconditions)
                {
                    if (!seenDialogue.Contains(preconditionId))
                        return false;
                }
            }

            # region 檢查關係值
            // 主角
            if (!NPCRelationship.TryGetValue(data.Actor, out int currentRelationship) 
                || currentRelationship < condition.Relationship)
            {
                return false;
            }
            # endregion

            # region 檢查數值
            if (condition.CheckStats)
            {
                if (!interactCore.CheckStatCondition(condition.StatType, condition.ComparisonType, condition.StatThreshold, condition.IsPercentage))
                {
                    return false;
                }
            }
            # endregion

            # region 檢查道具

            if (!DialogueUtilities.CheckInventory(condition, interactCore))
            {
                return false;
            }

            # endregion

            # region 進度檢測
            if (!DialogueUtilities.CheckProgress(condition))
            {
                return false;
            }

            # endregion

            # region 檢查另一個NPC關係值
            // The other actor is checked only when one is named, and is held to the same rule: no
            // entry means failure.
            if (!string.IsNullOrEmpty(condition.OtherActor))
            {
                if (!NPCRelationship.TryGetValue(condition.OtherActor, out int otherRelationship) ||
                    otherRelationship < condition.OtherRelationship)
                {
                    return false;
                }
            }
            #endregion

            #region 附加條件(殺死了誰、擊殺數)
            // Passes if any listed name equals GameProgressManager.Killer; an empty list skips the
            // check.
            if (condition.Killer.Length > 0)
            {
                if (condition.Killer.All(k => k != GameProgressManager.Killer))
                    return false;
            }
            #endregion

            return true;
        }

    }
}
