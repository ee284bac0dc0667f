/*
 * Registers Quantum Console commands whose names start with "pob-". One lists those commands with
 * an optional name filter. Three push toast alerts through POBAlert so their appearance can be
 * checked by eye. One switches PanelManager to a registered panel. The commands share no state and
 * can be called in any order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QFSW.QC;
using UnityEngine;
using TelnoLio.UI.Toast;

namespace DALROVO
{
    internal static class GeneralConsoleCommands
    {
        [Command("pob-help", "List POB console commands. Optional filter matches command names.", QFSW.QC.MonoTargetType.Single)]
        static string PobHelp(string filter = "")
        {
            // A null filter becomes an empty query, which matches every pob- command. The trimmed
            // query is used both for filtering and in the no-match message, so " idle " filters as
            // "idle".
            var query = filter?.Trim() ?? string.Empty;
            // Both the prefix test and the substring test ignore case, so "POB-Foo" would be
            // listed and "IDLE" matches "pob-idle-info".
            var commands = QuantumConsoleProcessor.GetUniqueCommands()
                .Where(command => command.CommandName.StartsWith("pob-", StringComparison.OrdinalIgnoreCase))
                .Where(command => string.IsNullOrEmpty(query) || command.CommandName.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0)
                .OrderBy(command => command.CommandName, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            if (commands.Length == 0)
                return $"No POB console commands match '{query}'.";

            var sb = new StringBuilder($"POB console commands ({commands.Length}):");
            foreach (var command in commands)
            {
                // Each command goes on its own indented line. The description follows an em dash
                // only when the command has one.
                sb.Append("\n  ").Append(command.CommandSignature);
                if (command.HasDescription)
                    sb.Append(" — ").Append(command.CommandDescription);
            }
            return sb.ToString();
        }

        [Command("pob-alert-test", "Show TelnoLio toast alert. count shows 1-8 stacked alerts.", QFSW.QC.MonoTargetType.Single)]
        static void TestAlert(string message = "TelnoLio alert test", int count = 3)
        {
            // Out-of-range counts are pulled into 1 to 8, so 0 or -5 shows one toast and 20 shows
            // eight.
            count = Mathf.Clamp(count, 1, 8);
            // A single toast keeps the message as typed. With count 3 the toasts read "TelnoLio
            // alert test #1" through "#3", so the stacked copies can be told apart.
            for (var i = 0; i < count; i++)
                POBAlert.Show(count == 1 ? message : $"{message} #{i + 1}", 3f, ToastSeverity.Info, ToastAnchor.TopCenter);

            Debug.Log($"[Alert] Showed {count} alert toast(s).");
        }

        [Command("pob-interaction-alert-test", "Show a stacked interaction prompt through TelnoLio toast alerts.", QFSW.QC.MonoTargetType.Single)]
        static void TestInteractionAlert(string message = "Interaction prompt test")
        {
            POBAlert.ShowInteractionPrompt(message, 5f);
            Debug.Log("[Alert] Showed interaction alert toast.");
        }

        [Command("pob-alert-styles-test", "Show one toast for each alert severity.", QFSW.QC.MonoTargetType.Single)]
        static void TestAlertStyles()
        {
            // The four severities use the same anchor and 3-second duration, so they stack side by
            // side for comparison.
            POBAlert.Show("Info alert", 3f, ToastSeverity.Info, ToastAnchor.TopCenter);
            POBAlert.Show("Success alert", 3f, ToastSeverity.Success, ToastAnchor.TopCenter);
            POBAlert.Show("Warning alert", 3f, ToastSeverity.Warning, ToastAnchor.TopCenter);
            POBAlert.Show("Error alert", 3f, ToastSeverity.Error, ToastAnchor.TopCenter);
            Debug.Log("[Alert] Showed severity alert toasts.");
        }

        [Command("pob-open-panel", "Open a registered POBPanelKey by name (default: ScorePanel).", QFSW.QC.MonoTargetType.Single)]
        static void OpenRegisteredPanel(POBPanelKey panelKey = POBPanelKey.ScorePanel)
        {
            // The current panel is closed before the requested one is opened, so the new panel
            // replaces it instead of opening on top.
            global::MonoSingleton<PanelManager>.Instance.ClosePanel();
            global::MonoSingleton<PanelManager>.Instance.OpenRegisteredPanel(panelKey);
        }
    }
}
