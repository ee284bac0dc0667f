/*
 * Keeps the SMS-style message data (contacts, their chapters and each chapter's messages) for the
 * active save slot and persists it under one save key. Every public entry point first calls
 * EnsureLoadedForCurrentSlot, so a slot change is noticed lazily, and the static slot-switch
 * handler reloads eagerly. Contacts come from DialogueConfig NPC entries and NPCManager
 * relationship data. Chapters unlock by relationship, level and room count. Messages are appended
 * either directly or through RecordDialogueLine while a conversation started by
 * TriggerConversationWithHistory is running. Each mutation saves the whole contact list, and UI
 * listeners learn of changes through the events.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using DALROVO.POBUtilities;
using PixelCrushers.DialogueSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO
{
    /// <summary>
    /// 短信系统核心管理器 - 单例 MonoBehaviour
    /// </summary>
    [MovedFrom(true, null, "POB.Runtime")]
    public class MessageManager : MonoSingleton<MessageManager>
    {
        private const string SaveKey = "messageSystemData";
        private List<ContactData> contacts = new();
        private ContactData currentContact;
        private DialogueChapter currentChapter;
        /// <summary>
        /// Starting at -1 makes the first EnsureLoadedForCurrentSlot call load, unless
        /// CurrentSlotIndex is itself -1.
        /// </summary>
        private int _loadedSlotIndex = -1; // 记录已加载的存档索引，避免在分支切换后用旧存档覆盖新数据

        /// <summary>
        /// 联系人列表（只读）
        /// </summary>
        public IReadOnlyList<ContactData> Contacts
        {
            get
            {
                // Reading the list can trigger a reload, so callers always get the current slot's
                // data rather than a stale reference.
                EnsureLoadedForCurrentSlot();
                return contacts;
            }
        }

        /// <summary>
        /// 当前选中的联系人
        /// </summary>
        public ContactData CurrentContact => currentContact;

        /// <summary>
        /// 当前选中的聊天章节
        /// </summary>
        public DialogueChapter CurrentChapter => currentChapter;

        /// <summary>
        /// 新增章节事件
        /// </summary>
        public event Action<ContactData> OnNewChapter;

        /// <summary>
        /// 联系人选中事件
        /// </summary>
        public event Action<ContactData> OnContactSelected;

        /// <summary>
        /// 章节选中事件
        /// </summary>
        public event Action<DialogueChapter> OnChapterSelected;

        /// <summary>
        /// 联系人列表更新事件
        /// </summary>
        public event Action OnContactsUpdated;

        /// <summary>
        /// Runs when the type is first used, so slot switches are handled even before an instance
        /// exists; the handler checks Instance itself.
        /// </summary>
        static MessageManager()
        {
            BaseEvent<SlotSwitchedEvent, int>.Register(OnSlotSwitched);
        }

        private static void OnSlotSwitched(int newSlotIndex)
        {
            // During a dry-run switch nothing is reloaded and no event fires, leaving the current
            // data in place.
            if (SaveUtilities.SlotSwitchDryRun) return;
            if(Instance != null)
            {
                // 强制重新从新存档槽位加载数据
                Instance.ReloadFromSlot();
                // Fired after the reload so listeners read the new slot's contacts.
                Instance.OnContactsUpdated?.Invoke();
            }
        }

        protected override void Awake()
        {
            base.Awake();

            // Safe to call multiple times – Unregister removes any prior listener first.
            BaseEvent<SlotSwitchedEvent, int>.Unregister(OnSlotSwitched);
            BaseEvent<SlotSwitchedEvent, int>.Register(OnSlotSwitched);

            // Loads once here so the instance holds data before any UI queries it.
            EnsureLoadedForCurrentSlot();
        }

        /// <summary>
        /// 无条件从当前活动槽位的存档中加载数据（用于槽位切换时强制刷新）
        /// </summary>
        private void ReloadFromSlot()
        {
            contacts = SaveUtilities.LoadPermKey(SaveKey, new List<ContactData>());
            // Selections are cleared because they point at objects from the previous list and
            // would no longer be saved.
            currentContact = null;
            currentChapter = null;
            _loadedSlotIndex = SaveUtilities.CurrentSlotIndex;
        }

        /// <summary>
        /// 确保自己使用的是当前槽位的数据（只有槽位真正改变时才重新加载）
        /// </summary>
        internal void EnsureLoadedForCurrentSlot()
        {
            // Reloads only when the slot differs or the list is missing. For example, loaded slot
            // 1 with current slot 2 reloads; loaded slot 2 with current slot 2 returns
            // immediately.
            if (_loadedSlotIndex == SaveUtilities.CurrentSlotIndex && contacts != null)
                return;
            ReloadFromSlot();
        }

        /// <summary>
        /// 初始化联系人（从 DialogueConfig 读取）
        /// </summary>
        public void InitializeContacts()
        {
            EnsureLoadedForCurrentSlot();
            // Contacts are only added here and never removed, so calling this repeatedly is
            // idempotent for existing names.
            var npcInfos = DialogueConfig.Current.NpcInfos;

            foreach (var npcInfo in npcInfos)
            {
                // 只有启用了短信的 NPC 才会生成联系人
                if (string.IsNullOrEmpty(npcInfo.NpcName)) continue;
                // NPCs with an empty name, messages disabled, an existing contact, or no
                // relationship entry (or no NPCManager) are skipped.
                if (!npcInfo.EnableMessages) continue;

                // 检查是否已存在
                if (contacts.Any(c => c.ActorName == npcInfo.NpcName)) continue;

                // 检查 NPCManager 中是否有该角色的 relationship 数据
                if (NPCManager.Instance == null || !NPCManager.Instance.NPCRelationship.ContainsKey(npcInfo.NpcName)) continue;

                // 创建联系人
                var contact = new ContactData(npcInfo.NpcName, npcInfo.NpcName + "_Messages");
                // The conversation title is the NPC name plus "_Messages", so an NpcName "X" uses
                // conversation "X_Messages".
                contacts.Add(contact);

                // 预设章节（从配置加载）
                LoadPresetChapters(contact, npcInfo);
            }

            // The event and save happen even when no contact was added.
            OnContactsUpdated?.Invoke();
            Save();
        }

        /// <summary>
        /// 加载预设章节（从 NpcInfo.MessageChapters 配置读取）
        /// </summary>
        private void LoadPresetChapters(ContactData contact, NpcInfo npcInfo)
        {
            // Preset chapters are created silently. Unlike CheckAndUnlockChapters, no OnNewChapter
            // event is fired for them.
            if (npcInfo.MessageChapters == null || npcInfo.MessageChapters.Count == 0) return;

            // 获取当前角色的好感度（从 NPCManager 获取）
            int currentRelationship = GetCurrentRelationship(npcInfo.NpcName);

            // The relationship is read once above and reused for every chapter of this NPC.
            foreach (var chapterConfig in npcInfo.MessageChapters)
            {
                if (string.IsNullOrEmpty(chapterConfig.ChapterId)) continue;

                // 检查是否已存在
                if (contact.GetChapter(chapterConfig.ChapterId) != null) continue;

                // 检查解锁条件
                if (!CheckChapterUnlockCondition(chapterConfig, currentRelationship)) continue;

                // 创建章节（但不立即发送消息）
                CreateChapterFromConfig(contact, chapterConfig);
            }
        }

        /// <summary>
        /// 检查章节解锁条件是否满足
        /// </summary>
        private bool CheckChapterUnlockCondition(MessageChapterConfig config, int currentRelationship)
        {
            // 检查好感度条件
            if (currentRelationship < config.RequiredRelationship)
                return false;

            // 检查进度条件
            ProgressInfo progressRequirement = config.UnlockProgress;
            // StartScene and Tutorial requirements skip the level check entirely. Any other level
            // must be reached or passed by POBSceneManager.CurrentLevel, compared by enum order.
            if ((progressRequirement.UnlockLevel != LevelType.StartScene && progressRequirement.UnlockLevel != LevelType.Tutorial) && POBSceneManager.CurrentLevel < progressRequirement.UnlockLevel)
                return false;
            // A room count of 0 or less disables this check. For example, a requirement of 3 with
            // TotalRoomCount 2 keeps the chapter locked.
            if (progressRequirement.UnlockRoomCount > 0 && POBSceneManager.TotalRoomCount < progressRequirement.UnlockRoomCount)
                return false;

            // All checks must pass. For example, RequiredRelationship 10 with a current
            // relationship of 5 fails at the first check.
            return true;
        }

        /// <summary>
        /// 从配置创建章节（不包含消息，消息在触发时添加）
        /// </summary>
        private DialogueChapter CreateChapterFromConfig(ContactData contact, MessageChapterConfig config)
        {
            // Only the chapter shell is created; messages are added later via AddMessageToChapter
            // or RecordDialogueLine.
            var chapter = contact.AddChapter(config.ChapterId, config.ChapterTitle, config.TriggerPhase);
            return chapter;
        }

        /// <summary>
        /// 获取当前角色的好感度
        /// </summary>
        private int GetCurrentRelationship(string actorName)
        {
            // Missing NPCManager or a missing entry counts as relationship 0, so only chapters
            // requiring 0 or less can unlock.
            if (MonoSingleton<NPCManager>.Instance != null &&
                MonoSingleton<NPCManager>.Instance.NPCRelationship.TryGetValue(actorName, out int relationship))
            {
                return relationship;
            }
            return 0;
        }

        /// <summary>
        /// 检查并解锁可用的章节（根据当前好感度和进度）
        /// </summary>
        public void CheckAndUnlockChapters(string actorName)
        {
            EnsureLoadedForCurrentSlot();
            // Does nothing for actors absent from config, with messages off, or without an
            // existing contact, so contacts must be created first by InitializeContacts or
            // GetOrCreateContact.
            var npcInfo = DialogueConfig.Current.NpcInfos.FirstOrDefault(n => n.NpcName == actorName);
            if (npcInfo == null || !npcInfo.EnableMessages) return;

            var contact = contacts.FirstOrDefault(c => c.ActorName == actorName);
            if (contact == null) return;

            int currentRelationship = GetCurrentRelationship(actorName);
            bool hasNewUnlock = false;

            // A null chapter config list means there is nothing to unlock, as in LoadPresetChapters.
            if (npcInfo.MessageChapters == null) return;
            // The same skip and unlock rules as LoadPresetChapters are used, but here each new
            // chapter is announced.
            foreach (var chapterConfig in npcInfo.MessageChapters)
            {
                if (string.IsNullOrEmpty(chapterConfig.ChapterId)) continue;

                // 检查章节是否已存在
                if (contact.GetChapter(chapterConfig.ChapterId) != null) continue;

                // 检查解锁条件
                if (CheckChapterUnlockCondition(chapterConfig, currentRelationship))
                {
                    CreateChapterFromConfig(contact, chapterConfig);
                    // The flag batches persistence: one save after the loop, however many chapters
                    // unlocked.
                    hasNewUnlock = true;

                    // 触发新章节事件
                    OnNewChapter?.Invoke(contact);
                }
            }

            if (hasNewUnlock)
            {
                Save();
            }
        }

        /// <summary>
        /// 检查所有角色的章节解锁情况
        /// </summary>
        public void CheckAllChaptersUnlock()
        {
            EnsureLoadedForCurrentSlot();
            foreach (var contact in contacts)
            {
                // Unlocking only adds chapters to a contact and never changes the contacts list,
                // so iterating it here is unaffected.
                CheckAndUnlockChapters(contact.ActorName);
            }
        }

        /// <summary>
        /// 获取或创建联系人
        /// </summary>
        public ContactData GetOrCreateContact(string actorName, string conversationTitle = null)
        {
            EnsureLoadedForCurrentSlot();
            var contact = contacts.FirstOrDefault(c => c.ActorName == actorName);
            // An existing contact is returned as is; a passed conversationTitle is then ignored.
            if (contact != null) return contact;

            contact = new ContactData(actorName, conversationTitle ?? actorName + "_Messages");
            contacts.Add(contact);

            // The event and save happen only when a new contact is created.
            OnContactsUpdated?.Invoke();
            Save();

            return contact;
        }

        /// <summary>
        /// 选中联系人
        /// </summary>
        public void SelectContact(ContactData contact)
        {
            EnsureLoadedForCurrentSlot();
            // The current chapter is left unchanged; callers that switch contact reset it
            // themselves.
            currentContact = contact;
            OnContactSelected?.Invoke(contact);
        }

        /// <summary>
        /// 存档-章节
        /// </summary>
        public DialogueChapter AddNewChapter(string actorName, string chapterId, string chapterTitle, int triggerPhase = 0)
        {
            EnsureLoadedForCurrentSlot();
            // May already save when it creates the contact; the save below persists the new
            // chapter.
            var contact = GetOrCreateContact(actorName);
            var chapter = contact.AddChapter(chapterId, chapterTitle, triggerPhase);
            OnNewChapter?.Invoke(contact);
            Save();
            return chapter;
        }

        /// <summary>
        /// 向指定章节添加消息
        /// </summary>
        public void AddMessageToChapter(string actorName, string chapterId, string senderActor, string content, bool isFromPlayer)
        {
            EnsureLoadedForCurrentSlot();
            var contact = GetOrCreateContact(actorName);
            var chapter = contact.GetChapter(chapterId);
            // The contact lookup above runs first, so a missing chapter still leaves a newly
            // created contact saved.
            if (chapter == null)
            {
                Debug.LogWarning($"Chapter {chapterId} not found for {actorName}");
                return;
            }

            chapter.AddMessage(senderActor, content, isFromPlayer);
            Save();
        }

        /// <summary>
        /// 选中章节
        /// </summary>
        public void SelectChapter(DialogueChapter chapter)
        {
            EnsureLoadedForCurrentSlot();
            currentChapter = chapter;
            // A null chapter clears the selection without saving, but listeners are still notified
            // with null.
            if (chapter != null)
            {
                chapter.IsRead = true;
                Save();
            }
            OnChapterSelected?.Invoke(chapter);
        }

        /// <summary>
        /// 标记章节已读
        /// </summary>
        public void MarkChapterAsRead(string actorName, string chapterId)
        {
            EnsureLoadedForCurrentSlot();
            var contact = contacts.FirstOrDefault(c => c.ActorName == actorName);
            if (contact == null) return;

            contact.MarkChapterAsRead(chapterId);
            Save();
        }

        /// <summary>
        /// 触发带历史记录的对话（从指定节点开始，并记录历史）
        /// </summary>
        public void TriggerConversationWithHistory(string actorName, string chapterId, string chapterTitle, int startId = -1)
        {
            EnsureLoadedForCurrentSlot();
            var contact = GetOrCreateContact(actorName);
            // Both selections are set before the conversation starts so that RecordDialogueLine
            // has a target for the lines it receives.
            currentContact = contact;

            // 确保章节存在
            var chapter = contact.AddChapter(chapterId, chapterTitle, 0);
            currentChapter = chapter;

            // 从指定节点开始对话
            if (startId >= 0)
            {
                // A non-negative startId starts at that dialogue entry; the default -1 starts the
                // conversation normally.
                DialogueManager.StartConversation(contact.ConversationTitle, null, null, startId);
            }
            else
            {
                DialogueManager.StartConversation(contact.ConversationTitle);
            }
        }

        /// <summary>
        /// 记录对话行（供 Dialogue System 调用）
        /// </summary>
        public void RecordDialogueLine(string senderActor, string content, bool isFromPlayer)
        {
            EnsureLoadedForCurrentSlot();
            // Lines arriving when no conversation target is set, including after a slot reload
            // cleared the selection, are dropped with a warning.
            if (currentContact == null || currentChapter == null)
            {
                Debug.LogWarning("No current contact or chapter to record dialogue");
                return;
            }

            currentChapter.AddMessage(senderActor, content, isFromPlayer);
            Save();
        }

        /// <summary>
        /// 获取联系人头像（同步）- 辅助方法，可能返回null
        /// </summary>
        public Sprite GetContactAvatar(string actorName)
        {
            var npcInfo = DialogueConfig.Current.NpcInfos.FirstOrDefault(n => n.NpcName == actorName);
            // Null when the actor is not in config or has no sprite assigned.
            return npcInfo?.Sprite;
        }

        /// <summary>
        /// 获取联系人头像（异步）- 从 NpcInfo 加载
        /// </summary>
        public async UniTask<Sprite> GetContactAvatarAsync(string actorName)
        {
            var npcInfo = DialogueConfig.Current.NpcInfos.FirstOrDefault(n => n.NpcName == actorName);
            // Returns null without awaiting when the actor is unknown.
            return npcInfo == null ? null : await npcInfo.LoadIconSpriteAsync();
        }

        /// <summary>
        /// 检查是否有未读消息
        /// </summary>
        public bool HasAnyUnread()
        {
            EnsureLoadedForCurrentSlot();
            // Reads each contact's unread state; an empty list gives false here and 0 in
            // GetTotalUnreadCount.
            return contacts.Any(c => c.HasUnread);
        }

        /// <summary>
        /// 获取总未读消息数
        /// </summary>
        public int GetTotalUnreadCount()
        {
            EnsureLoadedForCurrentSlot();
            return contacts.Sum(c => c.UnreadCount);
        }

        /// <summary>
        /// 获取指定角色的章节列表
        /// </summary>
        public IReadOnlyList<DialogueChapter> GetChapters(string actorName)
        {
            EnsureLoadedForCurrentSlot();
            var contact = contacts.FirstOrDefault(c => c.ActorName == actorName);
            // An unknown actor yields a new empty list instead of null.
            return contact?.Chapters ?? new List<DialogueChapter>();
        }

        /// <summary>
        /// 保存数据
        /// </summary>
        private void Save()
        {
            // If the slot changed since the last load, this reloads first. Unsaved edits from the
            // old slot are then dropped instead of being written into the new slot.
            EnsureLoadedForCurrentSlot();
            SaveUtilities.AddPermKeyAndFlush(SaveKey, contacts);
        }

        /// <summary>
        /// 加载数据
        /// </summary>
        private void Load()
        {
            ReloadFromSlot();
        }

        /// <summary>
        /// 清空所有数据（主要用于关卡重置或清理关卡数据的时候调用）
        /// </summary>
        private void ClearAllData()
        {
            EnsureLoadedForCurrentSlot();
            // The list is emptied in place and the empty list is saved, so the cleared state
            // persists for this slot.
            contacts.Clear();
            Save();

            OnContactsUpdated?.Invoke();
        }
    }
}
