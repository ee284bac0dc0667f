/*
 * Registers debug console commands that inspect and drive the quest runtime, each reporting its
 * outcome to the Unity log. The listing and status commands await POBQuestRuntime.EnsureReadyAsync
 * and return silently if it reports not ready. They then build one multi-line text and write it
 * with a single Debug.Log. Accept, abandon and submit pass a quest id to the runtime's async
 * methods and log the boolean result. Reset and the two simulate commands run synchronously.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Cysharp.Threading.Tasks;
using QFSW.QC;
using UnityEngine;
using TelnoLio.Core;
using TelnoLio.Quest;

namespace DALROVO
{
    /// <summary>
    /// POB quest design debug commands.
    /// </summary>
    internal static class POBQuestConsoleCommands
    {
        /// <summary>
        /// Selects which sections ListQuests prints: all prints configured, active and completed,
        /// while active or configured prints only its own section, so completed history appears
        /// only under all.
        /// </summary>
        private enum QuestConsoleListMode
        {
            all,
            active,
            configured
        }

        [Command]
        private static async void ListQuests(QuestConsoleListMode mode = QuestConsoleListMode.all)
        {
            // The command is async void, so a not-ready runtime ends it with no log line and no
            // value returned to the console.
            bool ready = await POBQuestRuntime.EnsureReadyAsync();
            if (!ready)
                return;

            var sb = new StringBuilder();
            sb.AppendLine("=== Quest List ===");

            if (mode == QuestConsoleListMode.all || mode == QuestConsoleListMode.configured)
            {
                var configured = POBQuestRuntime.GetQuestSnapshots(POBQuestSnapshotFilter.Configured).ToList();
                sb.AppendLine($"--- Configured ({configured.Count}) ---");
                foreach (var item in configured)
                    sb.AppendLine($"  - {item.QuestId} | {item.Title} | {item.Lifecycle}");
            }

            if (mode == QuestConsoleListMode.all || mode == QuestConsoleListMode.active)
            {
                var active = POBQuestRuntime.GetQuestSnapshots(POBQuestSnapshotFilter.Active).ToList();
                sb.AppendLine($"--- Active ({active.Count}) ---");
                foreach (var item in active)
                    sb.AppendLine($"  - {item.QuestId} | {item.State}");
            }

            if (mode == QuestConsoleListMode.all)
            {
                var history = POBQuestRuntime.GetHistorySnapshots().ToList();
                sb.AppendLine($"--- Completed ({history.Count}) ---");
                foreach (var item in history)
                    sb.AppendLine($"  - {item.QuestId} | {item.Title} | x{item.CompletionCount}");
            }

            Debug.Log(sb.ToString());
        }

        [Command]
        private static async void PrintQuestStatus([QuestId] string questId)
        {
            bool ready = await POBQuestRuntime.EnsureReadyAsync();
            if (!ready)
                return;

            // Trimming keeps stray spaces from console input out of the exact ordinal comparison
            // below; a null id stays null.
            questId = questId?.Trim();
            QuestState state = POBQuestRuntime.GetState(questId);
            var sb = new StringBuilder();
            sb.AppendLine($"=== Quest Status: {questId} ===");
            sb.AppendLine($"State: {state}");

            if (POBQuestRuntime.TryGetConfig(questId, out var config))
            {
                sb.AppendLine($"Title: {POBQuestLocalization.ResolveQuestTitle(config)}");
                sb.AppendLine($"Lifecycle: {config.lifecycle}");
                sb.AppendLine($"AutoSubmit: {config.autoSubmit}");
            }
            else
            {
                sb.AppendLine("Config: missing");
            }

            // Objectives come only from the active snapshots, matched by exact, case-sensitive id;
            // a missing or empty objective array prints "Conditions: none".
            var snapshot = POBQuestRuntime.GetQuestSnapshots(POBQuestSnapshotFilter.Active)
                .FirstOrDefault(item => string.Equals(item.QuestId, questId, StringComparison.Ordinal));
            if (snapshot.Objectives == null || snapshot.Objectives.Length == 0)
            {
                sb.AppendLine("Conditions: none");
            }
            else
            {
                sb.AppendLine($"Conditions ({snapshot.Objectives.Length}):");
                foreach (var objective in snapshot.Objectives)
                {
                    string mark = objective.Completed ? "done" : "open";
                    // Each objective prints as progress over target, e.g. "Collect: 2/5 (open)"
                    // until Completed turns it to done.
                    sb.AppendLine($"  - {objective.Text}: {objective.Current}/{objective.Target} ({mark})");
                }
            }

            Debug.Log(sb.ToString());
        }

        [Command]
        private static async void AcceptQuestCommand([QuestId] string questId)
        {
            // The accept status is checked first so a blocked attempt logs its reason; the id from
            // the status, not the raw argument, is what gets accepted and logged.
            var status = await POBQuestRuntime.GetAcceptStatusAsync(questId);
            if (!status.CanAccept)
            {
                Debug.LogWarning($"[Quest] Accept blocked: {status.QuestId}. {status.Reason}");
                return;
            }

            bool result = await POBQuestRuntime.TryAcceptQuestAsync(status.QuestId);
            Debug.Log($"[Quest] Accept {status.QuestId}: {result}");
        }

        [Command]
        private static async void AbandonQuestCommand([QuestId] string questId)
        {
            // The runtime's boolean is logged as is, e.g. "[Quest] Abandon q1: False" when it
            // refuses.
            bool result = await POBQuestRuntime.TryAbandonQuestAsync(questId);
            Debug.Log($"[Quest] Abandon {questId}: {result}");
        }

        [Command]
        private static async void SubmitQuestCommand([QuestId] string questId)
        {
            bool result = await POBQuestRuntime.TrySubmitQuestAsync(questId);
            Debug.Log($"[Quest] Submit {questId}: {result}");
        }

        [Command]
        private static void ResetQuestRuntime()
        {
            var manager = Singleton<QuestManager>.Instance;
            // The singleton may not exist yet, in which case nothing is reset.
            if (manager == null)
            {
                Debug.LogWarning("[Quest] QuestManager is not available.");
                return;
            }

            manager.ResetToDefault();
            // Views are refreshed only after the reset, so they are rebuilt from the reset state.
            POBQuestRuntime.RefreshAllQuestViews();
            Debug.Log("[Quest] Runtime quest state reset.");
        }

        [Command]
        private static void SimulateQuestEvent([QuestEventName] string eventName, string targetId, int amount = 1)
        {
            // No input checks happen here; the logged flag shows whether the runtime reported a
            // change, e.g. amount 3 logs "+3 => True".
            bool changed = POBQuestRuntime.TryProcessConditionEvent(eventName, targetId, amount);
            Debug.Log($"[Quest] Event {eventName}: {targetId} +{amount} => {changed}");
        }

        [Command]
        private static void SimulateQuestKill([EntityName] string entityName, int amount = 1)
        {
            if (string.IsNullOrWhiteSpace(entityName))
            {
                Debug.LogWarning("[Quest] Entity name is empty.");
                return;
            }

            // Zero or negative amounts are rejected before reaching the event bridge.
            if (amount <= 0)
            {
                Debug.LogWarning("[Quest] Amount must be greater than 0.");
                return;
            }

            POBQuestEventBridge.NotifyEntityKilled(entityName, amount);
            // The kill goes through the event bridge first, then quest listeners are notified so
            // they see the updated progress.
            POBQuestRuntime.NotifyQuestChanged();
            Debug.Log($"[Quest] Kill event: {entityName} +{amount}");
        }
    }
}
