/*
 * Holds one archive entry's display values as read-only properties, all set once in the
 * constructor, so a view receives them together as a single value.
 */
namespace DALROVO
{
    /// <summary>
    /// What a view shows of one archive entry at one moment: its localized texts, state label and
    /// unlock requirement (empty once unlocked).
    /// </summary>
    public readonly struct ArchiveEntrySnapshot
    {
        /// <summary>
        /// Arguments are stored exactly as given, without trimming or null checks; a default
        /// ArchiveEntrySnapshot has null strings, a null Entry and every flag false.
        /// </summary>
        public ArchiveEntrySnapshot(ArchiveEntrySO entry, string archiveId, string categoryKey, string title,
            string preview, string content, string stateLabel, string requirementLabel, bool isUnlocked,
            bool isRead, bool isHiddenSecret)
        {
            Entry = entry;
            ArchiveId = archiveId;
            CategoryKey = categoryKey;
            Title = title;
            Preview = preview;
            Content = content;
            StateLabel = stateLabel;
            RequirementLabel = requirementLabel;
            IsUnlocked = isUnlocked;
            IsRead = isRead;
            IsHiddenSecret = isHiddenSecret;
        }

        public ArchiveEntrySO Entry { get; }
        public string ArchiveId { get; }
        public string CategoryKey { get; }
        public string Title { get; }
        public string Preview { get; }
        public string Content { get; }
        public string StateLabel { get; }
        public string RequirementLabel { get; }
        /// <summary>
        /// Nothing here ties IsRead to IsUnlocked; ArchivePanelEntry shows its unread mark only
        /// when IsUnlocked is true and IsRead is false.
        /// </summary>
        public bool IsUnlocked { get; }
        public bool IsRead { get; }
        public bool IsHiddenSecret { get; }
    }
}
