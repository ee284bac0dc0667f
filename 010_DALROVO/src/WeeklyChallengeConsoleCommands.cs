/*
 * Console command for the weekly challenge. "info" writes the manager's state into a single log
 * entry. "reroll" has the manager pick new rules with a random seed and then prints that same
 * info. Both read the manager singleton and stop with a warning when it is missing.
 */
using System.Text;
using QFSW.QC;
using UnityEngine;
using DALROVO.Managers;

namespace DALROVO
{
    internal static class WeeklyChallengeConsoleCommands
    {
        private enum WeeklyAction
        {
            info,
            reroll
        }

        [Command("weekly", "Show or manage weekly challenge / 查看周常挑战信息或重掷", CommandPlatform.Editor | CommandPlatform.Standalone)]
        [CommandDescription("Displays current weekly challenge info. Use 'info' to display, 'reroll' to force new rule selection and seed.")]
        private static void Weekly(WeeklyAction action = WeeklyAction.info)
        {
            // There is no default case, so an out-of-range action value does nothing.
            switch (action)
            {
                case WeeklyAction.info:
                    WeeklyInfo();
                    break;
                case WeeklyAction.reroll:
                    WeeklyReroll();
                    break;
            }
        }

        private static void WeeklyInfo()
        {
            var manager = MonoSingleton<WeeklyChallengeManager>.Instance;
            // Info requires IsReady, while reroll only needs a non-null Config.
            if (manager == null || !manager.IsReady)
            {
                Debug.LogWarning("[WeeklyChallenge] Manager not available or not ready.");
                return;
            }

            var sb = new StringBuilder();
            sb.AppendLine("=== Weekly Challenge Info ===");
            sb.AppendLine($"  Seed: {manager.WeeklySeedString} ({manager.CycleSeed})");
            sb.AppendLine($"  Cycle: {manager.CycleStartUtc:yyyy-MM-dd HH:mm} -> {manager.CycleEndUtc:yyyy-MM-dd HH:mm} UTC");
            // A custom TimeSpan format of days.hh:mm:ss with the dot and colons escaped. For
            // example, 2 days 3 h 4 min 5 s prints as "2.03:04:05".
            sb.AppendLine($"  Remaining: {manager.TimeRemaining:d\\.hh\\:mm\\:ss}");
            sb.AppendLine($"  Leaderboard: {manager.LeaderboardName}");
            sb.AppendLine($"  Debug Rules: {manager.UsesDebugRuleSet} (noncompetitive)");
            sb.AppendLine($"  Run Active: {manager.HasActiveRun} | Completed: {manager.HasCompletedRun}");
            sb.AppendLine($"  Active Rules ({manager.ActiveRules.Count}):");
            foreach (var rule in manager.ActiveRules)
            {
                sb.AppendLine($"    - [{rule.RuleType}] {rule.NameKey}");
            }
            // string.Join prints an empty list as empty text after the label.
            sb.AppendLine($"  Weapon Bans: {string.Join(", ", manager.ActiveWeaponBans)}");
            sb.AppendLine($"  Card Bans: {string.Join(", ", manager.ActiveCardBans)}");

            Debug.Log(sb.ToString());
        }

        private static void WeeklyReroll()
        {
            var manager = MonoSingleton<WeeklyChallengeManager>.Instance;
            if (manager == null || manager.Config == null)
            {
                Debug.LogWarning("[WeeklyChallenge] Manager or config not available.");
                return;
            }

            // Unity's int Random.Range excludes the maximum, so the seed lies in 1 to
            // int.MaxValue-1. It is never zero and always positive, so the cast to uint keeps its
            // value.
            uint newSeed = (uint)UnityEngine.Random.Range(1, int.MaxValue);
            manager.DebugRerollRules(newSeed);
            Debug.Log($"[WeeklyChallenge] Rerolled! seed={manager.WeeklySeedString} (current cycle preserved, uploads disabled)");
            // Info runs after the reroll so the new seed and rules are printed. If the manager is
            // not ready, it only logs the warning.
            WeeklyInfo();
        }
    }
}
