/*
 * Registers one console command that uses an action word to list archive entries, open the archive
 * panel, unlock an archive, or record that a dialogue entry was reached. Each action checks its
 * own arguments, calls POBArchiveRuntime or PanelManager, and reports through Unity's Debug log
 * rather than returning text. The shared string argument is the archive id for unlock and the
 * conversation name for dialogue. entryId is read only by the dialogue action.
 */
using System;
using System.Linq;
using QFSW.QC;
using UnityEngine;

namespace DALROVO
{
    internal static class ArchiveConsoleCommands
    {
        private enum ArchiveAction
        {
            list,
            open,
            unlock,
            dialogue
        }

        // 浏览 / 解锁 / 记录档案，专供控制台测试使用。
        // pob-archive list
        // pob-archive open
        // pob-archive unlock <archive_id>
        // pob-archive dialogue <conversation> <entry_id>
        [Command("pob-archive")]
        private static void Archive(
            ArchiveAction action = ArchiveAction.list,
            [POBConsoleId(POBConsoleIdKind.ArchiveArgument)]
            string argument = "",
            int entryId = 0)
        {
            // There is no default branch, so an action value outside the four listed cases does
            // nothing and logs nothing.
            switch (action)
            {
                case ArchiveAction.list:
                    ListArchiveEntries();
                    break;
                case ArchiveAction.open:
                    OpenArchivePanel();
                    break;
                case ArchiveAction.unlock:
                    UnlockArchive(argument);
                    break;
                case ArchiveAction.dialogue:
                    RecordDialogue(argument, entryId);
                    break;
            }
        }

        private static void OpenArchivePanel()
        {
            PanelManager pm = PanelManager.Instance;
            // The panel manager's ClosePanel runs before the archive panel is opened, so the open
            // request is made only after that call.
            pm.ClosePanel();
            pm.OpenRegisteredPanel(POBPanelKey.ArchivePanel);
        }

        private static void ListArchiveEntries()
        {
            var snapshots = POBArchiveRuntime.GetSnapshots();
            Debug.Log(
                $"[Archive] entries={snapshots.Count}, unlocked={snapshots.Count(entry => entry.IsUnlocked)}");
            foreach (ArchiveEntrySnapshot entry in snapshots)
            {
                Debug.Log($"[Archive] {entry.ArchiveId}: {entry.StateLabel} / {entry.Title}");
            }
        }

        private static void UnlockArchive(string archiveId)
        {
            // Null, empty or whitespace-only ids stop here with a warning and never reach the
            // runtime.
            if (string.IsNullOrWhiteSpace(archiveId))
            {
                Debug.LogWarning("[Archive] Missing archive id.");
                return;
            }

            // The runtime's boolean is logged as returned, so false is reported as a normal result
            // and does not raise a warning.
            bool changed = POBArchiveRuntime.TryUnlockArchive(archiveId);
            Debug.Log($"[Archive] unlock {archiveId}: changed={changed}");
        }

        private static void RecordDialogue(string conversation, int entryId)
        {
            // Because entryId defaults to 0, "pob-archive dialogue Intro" passes this check and
            // records entry 0 of Intro. A negative id, or a missing or blank conversation name, is
            // rejected.
            if (string.IsNullOrWhiteSpace(conversation) || entryId < 0)
            {
                Debug.LogWarning(
                    "[Archive] Dialogue requires a conversation name and a non-negative entry id.");
                return;
            }

            bool changed =
                POBArchiveRuntime.RecordDialogueEntryReached(conversation, entryId);
            Debug.Log(
                $"[Archive] dialogue {conversation}#{entryId}: changed={changed}");
        }
    }
}
