using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// One archive entry, loaded by its Addressables label. Its texts come from the archive text
    /// tables under ArchiveIdOrName. It unlocks by default, when a dialogue line is seen, or when
    /// unlocked by id; a secret entry hides its title and preview until then.
    /// </summary>
    [CreateAssetMenu(fileName = "ArchiveEntry", menuName = "POB/ConfigData/ArchiveEntry")]
    public class ArchiveEntrySO : ScriptableObject
    {
        [field: SerializeField] public string ArchiveId { get; private set; }
        [field: SerializeField] public string CategoryKey { get; private set; }
        [field: SerializeField] public int SortOrder { get; private set; }
        [field: SerializeField] public bool SecretUntilUnlocked { get; private set; }
        [field: SerializeField] public bool UnlockedByDefault { get; private set; }

        /// <summary>
        /// With a conversation set, the entry unlocks once line UnlockEntryId of it has been seen.
        /// </summary>
        [field: SerializeField] public string UnlockConversation { get; private set; }
        [field: SerializeField] public int UnlockEntryId { get; private set; }

        /// <summary>
        /// The trimmed ArchiveId, or the asset's name when no id is set.
        /// </summary>
        public string ArchiveIdOrName
        {
            get
            {
                string id = ArchiveSaveData.NormalizeId(ArchiveId);
                return id.Length > 0 ? id : ArchiveSaveData.NormalizeId(name);
            }
        }

        public bool IsUnlocked(ArchiveSaveData data)
        {
            if (UnlockedByDefault)
                return true;
            if (data == null)
                return false;
            return data.HasSeenDialogueEntry(UnlockConversation, UnlockEntryId);
        }

        /// <summary>
        /// What unlocks the entry, e.g. "Dialogue Intro#12"; "Manual" when only an unlock by id does.
        /// </summary>
        public string GetUnlockDebugLabel()
        {
            if (UnlockedByDefault)
                return "Default";
            string conversation = ArchiveSaveData.NormalizeId(UnlockConversation);
            return conversation.Length > 0 ? "Dialogue " + ArchiveSaveData.DialogueEntryKey(conversation, UnlockEntryId) : "Manual";
        }
    }
}
