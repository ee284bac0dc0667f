using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO
{
    /// <summary>
    /// One chat line. Time is stored as ticks so it survives serialization, and the DateTime
    /// property converts in both directions.
    /// </summary>
    [Serializable]
    [MovedFrom(true, null, "POB.Runtime")]
    public class MessageData
    {
        public string SenderActor;
        public string Content;
        public long TimestampTicks;
        public bool IsFromPlayer;

        public DateTime Timestamp
        {
            get => new DateTime(TimestampTicks);
            set => TimestampTicks = value.Ticks;
        }

        public MessageData()
        {
        }

        public MessageData(string senderActor, string content, bool isFromPlayer)
        {
            SenderActor = senderActor;
            Content = content;
            IsFromPlayer = isFromPlayer;
            // Local time is used, so the stored ticks carry no time zone.
            Timestamp = DateTime.Now;
        }
    }

    /// <summary>
    /// One unlocked chapter of a conversation; read state is tracked per chapter.
    /// </summary>
    [Serializable]
    [MovedFrom(true, null, "POB.Runtime")]
    public class DialogueChapter
    {
        public string ChapterId;
        public string ChapterTitle;
        public long UnlockTimeTicks;
        public bool IsRead;
        public List<MessageData> Messages = new List<MessageData>();
        public int TriggerPhase;

        public DateTime UnlockTime
        {
            get => new DateTime(UnlockTimeTicks);
            set => UnlockTimeTicks = value.Ticks;
        }

        public DialogueChapter()
        {
        }

        public DialogueChapter(string chapterId, string chapterTitle, int triggerPhase = 0)
        {
            ChapterId = chapterId;
            ChapterTitle = chapterTitle;
            TriggerPhase = triggerPhase;
            // The unlock time is the moment of construction; a chapter built through the empty
            // constructor has zero ticks until it is set.
            UnlockTime = DateTime.Now;
            IsRead = false;
        }

        /// <summary>
        /// The preview is taken from Messages[0], the first message that was added. Text longer
        /// than maxLength is cut to maxLength characters plus "...", so the result can reach
        /// maxLength+3 characters.
        /// </summary>
        public string GetPreview(int maxLength = 30)
        {
            if (Messages.Count == 0) return string.Empty;
            var lastContent = Messages[0].Content;
            return lastContent.Length <= maxLength ? lastContent : lastContent.Substring(0, maxLength) + "...";
        }

        public void AddMessage(string senderActor, string content, bool isFromPlayer)
        {
            Messages.Add(new MessageData(senderActor, content, isFromPlayer));
        }
    }

    [Serializable]
    [MovedFrom(true, null, "POB.Runtime")]
    public class ContactData
    {
        public string ActorName;
        public string ConversationTitle;
        public List<DialogueChapter> Chapters = new List<DialogueChapter>();
        public int CurrentPhase;

        public ContactData()
        {
        }

        public ContactData(string actorName, string conversationTitle)
        {
            ActorName = actorName;
            ConversationTitle = conversationTitle;
        }

        /// <summary>
        /// A contact with no chapters counts as having no unread chapters.
        /// </summary>
        public bool HasUnread => Chapters.Any(c => !c.IsRead);

        public int UnreadCount => Chapters.Count(c => !c.IsRead);

        public string GetLastChapterPreview(int maxLength = 20)
        {
            if (Chapters.Count == 0) return string.Empty;
            var lastChapter = Chapters[Chapters.Count - 1];
            return lastChapter.GetPreview(maxLength);
        }

        public string GetLastChapterTitle()
        {
            if (Chapters.Count == 0) return string.Empty;
            var lastChapter = Chapters[Chapters.Count - 1];
            return lastChapter.ChapterTitle;
        }

        public void MarkAllAsRead()
        {
            foreach (var chapter in Chapters)
            {
                chapter.IsRead = true;
            }
        }

        public void MarkChapterAsRead(string chapterId)
        {
            var chapter = Chapters.FirstOrDefault(c => c.ChapterId == chapterId);
            if (chapter != null) chapter.IsRead = true;
        }

        /// <summary>
        /// Chapter ids must be unique per contact; adding an existing id returns the stored chapter
        /// unchanged and ignores the new title and phase.
        /// </summary>
        public DialogueChapter AddChapter(string chapterId, string chapterTitle, int triggerPhase = 0)
        {
            var existing = Chapters.FirstOrDefault(c => c.ChapterId == chapterId);
            if (existing != null) return existing;

            var chapter = new DialogueChapter(chapterId, chapterTitle, triggerPhase);
            Chapters.Add(chapter);
            return chapter;
        }

        public DialogueChapter GetChapter(string chapterId)
        {
            return Chapters.FirstOrDefault(c => c.ChapterId == chapterId);
        }

        /// <summary>
        /// The newest unread chapter wins; if every chapter is read, the newest chapter is
        /// returned; with no chapters the result is null.
        /// </summary>
        public DialogueChapter GetCurrentChapter()
        {
            // List order is insertion order, so "last" means most recently added, not latest
            // unlock time.
            return Chapters.LastOrDefault(c => !c.IsRead) ?? Chapters.LastOrDefault();
        }
    }
}
