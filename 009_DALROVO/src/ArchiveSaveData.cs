using System;
using System.Collections.Generic;
using System.Linq;

namespace DALROVO
{
    /// <summary>
    /// The archive's saved state: unlocked and read entry ids, and the dialogue lines seen (as
    /// "conversation#entryId"). Ids are compared after trimming, ordinally; read ids are always a
    /// subset of the unlocked ones.
    /// </summary>
    [Serializable]
    public class ArchiveSaveData
    {
        public List<string> UnlockedIds = new List<string>();
        public List<string> ReadIds = new List<string>();
        public List<string> SeenDialogueEntries = new List<string>();

        /// <summary>
        /// Null or blank gives the empty string; anything else is trimmed.
        /// </summary>
        public static string NormalizeId(string id) => string.IsNullOrWhiteSpace(id) ? string.Empty : id.Trim();

        public static string DialogueEntryKey(string conversation, int entryId) => NormalizeId(conversation) + "#" + entryId;

        /// <summary>
        /// Trims ids, drops blank and repeated ones, and drops read ids that are not unlocked.
        /// </summary>
        public void Normalize()
        {
            UnlockedIds = Clean(UnlockedIds);
            ReadIds = Clean(ReadIds).Where(id => UnlockedIds.Contains(id, StringComparer.Ordinal)).ToList();
            SeenDialogueEntries = Clean(SeenDialogueEntries);
        }

        public bool IsUnlocked(string id) => Contains(UnlockedIds, id);
        public bool IsRead(string id) => Contains(ReadIds, id);

        public bool HasSeenDialogueEntry(string conversation, int entryId) =>
            !string.IsNullOrEmpty(NormalizeId(conversation)) && Contains(SeenDialogueEntries, DialogueEntryKey(conversation, entryId));

        /// <summary>True when the id was not unlocked before.</summary>
        public bool SetUnlocked(string id) => Add(UnlockedIds ??= new List<string>(), id);

        /// <summary>True when the id was not read before; locked ids are not marked.</summary>
        public bool SetRead(string id) => IsUnlocked(id) && Add(ReadIds ??= new List<string>(), id);

        /// <summary>True when the line was not seen before; a blank conversation or a negative id is ignored.</summary>
        public bool SetDialogueEntrySeen(string conversation, int entryId)
        {
            if (string.IsNullOrEmpty(NormalizeId(conversation)) || entryId < 0)
                return false;
            return Add(SeenDialogueEntries ??= new List<string>(), DialogueEntryKey(conversation, entryId));
        }

        private static bool Contains(List<string> ids, string id)
        {
            string normalized = NormalizeId(id);
            return ids != null && normalized.Length > 0 && ids.Contains(normalized, StringComparer.Ordinal);
        }

        private static bool Add(List<string> ids, string id)
        {
            string normalized = NormalizeId(id);
            if (normalized.Length == 0 || ids.Contains(normalized, StringComparer.Ordinal))
                return false;
            ids.Add(normalized);
            return true;
        }

        private static List<string> Clean(List<string> ids) =>
            ids == null
                ? new List<string>()
                : ids.Select(NormalizeId).Where(id => id.Length > 0).Distinct(StringComparer.Ordinal).ToList();
    }
}
