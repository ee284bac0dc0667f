/*
 * Drives the three-column message screen: contacts on the left, the chosen contact's chapters in
 * the middle, and the chosen chapter's messages on the right. Clicks flow from ContactElement and
 * ChapterElement back into OnContactClicked and OnChapterClicked. Those handlers rebuild the next
 * column and report the selection to MessageManager, which marks chapters read and saves. Manager
 * events are subscribed in OnEnter and removed in OnExit. Message rows are built after an
 * asynchronous avatar load, guarded by messageLoadVersion so that a late result never draws over a
 * newer selection.
 */
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using DALROVO.POBUtilities;
using PixelCrushers.DialogueSystem;
using TMPro;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;
using UnityEngine.UI;

namespace DALROVO
{
    /// <summary>
    /// 短信界面 UI 控制器
    /// </summary>
    [MovedFrom(true, null, "POB.Runtime")]
    public class MessagePanel : BasePanel
    {
        // 左侧联系人 UI
        [SerializeField] private ContactElement contactPrefab;
        [SerializeField] private Transform contactsContainer;
        [SerializeField] private ScrollRect contactsScrollRect;

        // 中间章节列表 UI
        [SerializeField] private ChapterElement chapterPrefab;
        [SerializeField] private Transform chaptersContainer;
        [SerializeField] private ScrollRect chaptersScrollRect;
        [SerializeField] private TMP_Text chaptersNpcNameText;
        [SerializeField] private GameObject noChaptersHint;

        // 右侧聊天 UI
        [SerializeField] private MessageElement messagePrefab;
        [SerializeField] private Transform messagesContainer;
        [SerializeField] private ScrollRect messagesScrollRect;
        [SerializeField] private TMP_Text chapterTitleText;
        [SerializeField] private GameObject emptyStateHint; // 未选择章节时的提示

        private ContactData currentContact;
        private DialogueChapter currentChapter;
        private ContactElement selectedContactElement;
        private ChapterElement selectedChapterElement;
        /// <summary>
        /// Bumped by every selection change and by exit. An async load keeps its own copy and bails
        /// out if it differs. For example, a load started at 5 is discarded once another click
        /// raises it to 6.
        /// </summary>
        private int messageLoadVersion;

        // 生命周期管理
        private readonly List<ContactElement> contactElements = new();
        private readonly List<ChapterElement> chapterElements = new();
        private readonly List<MessageElement> messageElements = new();

        public override void OnEnter()
        {
            base.OnEnter();
            SubscribeEvents();

            // The slot check runs before InitializeContacts, so new contacts are merged into the
            // current slot's data before elements are built from it.
            MonoSingleton<MessageManager>.Instance.EnsureLoadedForCurrentSlot();
            MonoSingleton<MessageManager>.Instance.InitializeContacts();
            GenerateContacts();

            // 显示提示
            ShowChaptersPanel(false);
            // The panel opens with no contact chosen: the chapter column is hidden and the empty
            // hint is shown.
            ShowEmptyState(true);
        }

        public override void OnExit()
        {
            base.OnExit();
            // Invalidates any avatar load still pending so it does not build rows after the panel
            // closed.
            messageLoadVersion++;
            UnsubscribeEvents();
        }

        // ========== 事件管理 ==========

        private void SubscribeEvents()
        {
            MonoSingleton<MessageManager>.Instance.OnContactsUpdated += RefreshContacts;
            MonoSingleton<MessageManager>.Instance.OnNewChapter += OnNewChapter;
        }

        private void UnsubscribeEvents()
        {
            // null 防护：应用退出时 Instance 可能已被销毁
            if (MonoSingleton<MessageManager>.Instance == null)
                return;

            MonoSingleton<MessageManager>.Instance.OnContactsUpdated -= RefreshContacts;
            MonoSingleton<MessageManager>.Instance.OnNewChapter -= OnNewChapter;
        }

        // ========== 左侧联系人管理 ==========

        private void GenerateContacts()
        {
            // Old elements are destroyed before the prefab checks, so a misconfigured prefab
            // leaves an empty list rather than stale rows.
            ClearContacts();

            // 防护：检查 prefab 和 container 是否已配置
            if (contactPrefab == null)
            {
                Debug.LogError("[MessagePanel] contactPrefab 未设置！请先点击\"一键生成 UI 布局\"按钮");
                return;
            }
            if (contactsContainer == null)
            {
                Debug.LogError("[MessagePanel] contactsContainer 未设置！");
                return;
            }

            foreach (var contact in MonoSingleton<MessageManager>.Instance.Contacts)
            {
                var element = Instantiate(contactPrefab, contactsContainer);
                LocalizedUIFontManager.ApplyTo(element.gameObject);
                element.gameObject.SetActive(true);
                element.Initialize(this, contact);
                contactElements.Add(element);
            }

            // 顺便选中第一个
            if (contactElements.Count > 0)
            {
                // Only the first element's object is stored; no click is simulated, so chapters
                // stay hidden until a contact is picked.
                lastSelected = contactElements[0].gameObject;
            }
        }

        private void ClearContacts()
        {
            foreach (var element in contactElements)
            {
                if (element) Destroy(element.gameObject);
            }
            contactElements.Clear();
        }

        /// <summary>
        /// Updates existing elements in place without creating or destroying any.
        /// </summary>
        private void RefreshContacts()
        {
            foreach (var element in contactElements)
            {
                element.UpdateUI();
            }
        }

        /// <summary>
        /// 联系人点击回调
        /// </summary>
        public void OnContactClicked(ContactElement element)
        {
            // 防护：空引用检查
            if (element == null || element.Data == null) return;

            // 更新选中状态（高亮当前联系人）
            selectedContactElement?.SetSelected(false);
            selectedContactElement = element;
            selectedContactElement.SetSelected(true);

            currentContact = element.Data;
            currentChapter = null;
            // Invalidates a message load started for the previous contact's chapter.
            messageLoadVersion++;

            MonoSingleton<MessageManager>.Instance.SelectContact(currentContact);

            ShowChaptersPanel(true);
            GenerateChapters(currentContact);
            ClearMessages();
            ShowEmptyState(true);
        }

        // ========== 中间章节管理 ==========

        private void ShowChaptersPanel(bool show)
        {
            if (chaptersScrollRect) chaptersScrollRect.gameObject.SetActive(show);
            // Always hides the no-chapters hint; GenerateChapters turns it back on when the
            // contact has none.
            if (noChaptersHint) noChaptersHint.SetActive(false);
        }

        private void GenerateChapters(ContactData contact)
        {
            ClearChapters();

            if (contact == null) return;

            // 显示当前角色名称
            if (chaptersNpcNameText)
            {
                chaptersNpcNameText.text = LocalizationUtilities.GetActorName(contact.ActorName);
            }

            // 显示无章节提示或生成章节
            if (contact.Chapters.Count == 0)
            {
                // With no chapters, the hint is shown and no elements are built, so the prefab
                // check below is not reached.
                if (noChaptersHint) noChaptersHint.SetActive(true);
                return;
            }

            // 防护：检查 prefab 是否已配置
            if (chapterPrefab == null)
            {
                Debug.LogError("[MessagePanel] chapterPrefab 未设置！");
                return;
            }

            foreach (var chapter in contact.Chapters)
            {
                var element = Instantiate(chapterPrefab, chaptersContainer);
                LocalizedUIFontManager.ApplyTo(element.gameObject);
                element.gameObject.SetActive(true);
                element.Initialize(this, chapter);
                chapterElements.Add(element);
            }
        }

        private void ClearChapters()
        {
            foreach (var element in chapterElements)
            {
                if (element) Destroy(element.gameObject);
            }
            chapterElements.Clear();
            // The selected element was just destroyed, so the reference is dropped; the next
            // chapter click has nothing to un-highlight.
            selectedChapterElement = null;
        }

        /// <summary>
        /// 章节点击回调
        /// </summary>
        public void OnChapterClicked(ChapterElement element)
        {
            // 防护：空引用检查
            if (element == null || element.Data == null) return;

            // 更新选中状态
            selectedChapterElement?.SetSelected(false);
            selectedChapterElement = element;
            selectedChapterElement.SetSelected(true);

            currentChapter = element.Data;
            // SelectChapter sets IsRead and saves, so the UpdateUI call below shows the read
            // state.
            MonoSingleton<MessageManager>.Instance.SelectChapter(currentChapter);
            DisplayMessagesAsync(currentChapter).Forget();
            ShowEmptyState(false);

            // 刷新章节已读状态
            element.UpdateUI();
        }

        // ========== 右侧消息管理 ==========

        private async UniTaskVoid DisplayMessagesAsync(DialogueChapter chapter)
        {
            // Each call takes a fresh version; only the most recent call can pass the check after
            // the await.
            int loadVersion = ++messageLoadVersion;
            ClearMessages();

            if (chapter == null) return;

            // 更新章节标题
            if (chapterTitleText) chapterTitleText.text = chapter.ChapterTitle;

            // 防护：检查 prefab 是否已配置
            if (messagePrefab == null)
            {
                Debug.LogError("[MessagePanel] messagePrefab 未设置！");
                return;
            }

            var contact = currentContact;
            Sprite contactAvatar = contact == null
                ? null
                : await MonoSingleton<MessageManager>.Instance.GetContactAvatarAsync(contact.ActorName);

            // After the await, the panel may have been destroyed, exited, or switched contact or
            // chapter. Any of these stops the build so only the latest selection is drawn.
            if (loadVersion != messageLoadVersion || currentChapter != chapter || currentContact != contact || !this)
            {
                return;
            }

            foreach (var message in chapter.Messages)
            {
                var element = Instantiate(messagePrefab, messagesContainer);
                LocalizedUIFontManager.ApplyTo(element.gameObject);
                element.gameObject.SetActive(true);
                // Player messages get no avatar; all other messages use the contact's avatar,
                // which may itself be null.
                element.Initialize(message, message.IsFromPlayer ? null : contactAvatar);
                messageElements.Add(element);
            }

            // 滚动到底部
            ScrollToBottom();
        }

        private void ClearMessages()
        {
            foreach (var element in messageElements)
            {
                if (element) Destroy(element.gameObject);
            }
            messageElements.Clear();
        }

        private void ScrollToBottom()
        {
            if (messagesScrollRect)
            {
                // 防护：确保 UI 已更新后再滚动
                Canvas.ForceUpdateCanvases();

                // 滚动到底部
                messagesScrollRect.verticalNormalizedPosition = 0f;
            }
        }

        private void ShowEmptyState(bool show)
        {
            if (emptyStateHint) emptyStateHint.SetActive(show);
        }

        // ========== 事件回调 ==========

        private void OnNewChapter(ContactData contact)
        {
            // 刷新联系人列表（显示通知角标）
            RefreshContacts();

            // 如果正在查看该联系人，刷新章节列表
            if (currentContact != null && currentContact.ActorName == contact.ActorName)
            {
                // Rebuilding clears the chapter highlight, while currentChapter and the message
                // column stay as they were.
                GenerateChapters(currentContact);
            }
        }
    }
}
