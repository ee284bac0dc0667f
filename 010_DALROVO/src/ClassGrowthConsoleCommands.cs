/*
 * Adds a console command that makes the current player select one class growth option through the
 * same entitlement-then-commit steps the selection service provides. It checks, in order, that a
 * player with a core exists, that the option is listed in the current tier's growth options, that
 * it has no stacks yet, and that a pending entitlement exists or can be granted. It then commits
 * the option against that entitlement. Any failed check logs a warning and stops.
 */
using QFSW.QC;
using UnityEngine;

namespace DALROVO
{
    internal static class ClassGrowthConsoleCommands
    {
        [Command("pob-class-grant")]
        private static void Grant(
            [POBConsoleId(POBConsoleIdKind.ClassGrowthOption)]
            BuffType optionBuffType)
        {
            var player = Player.Instance;
            // The Unity truthiness checks also treat a destroyed player or core as unavailable,
            // not only a null reference.
            if (!player || !player.Core)
            {
                Debug.LogWarning("[ClassGrowth] Active player is unavailable.");
                return;
            }

            var tierData = player.CurrentTierData;
            if (tierData == null
                || !tierData.HasGrowth
                || tierData.GrowthOptions == null
                || !tierData.GrowthOptions.Contains(optionBuffType))
            {
                Debug.LogWarning(
                    $"[ClassGrowth] {optionBuffType} is not configured for the current class tier.");
                return;
            }

            int selectedStacks = ClassGrowthSelectionService.GetCurrentStacks(
                player.Core,
                optionBuffType);
            // Any stack count above zero means the option is already taken, so it is not granted a
            // second time.
            if (selectedStacks > 0)
            {
                Debug.LogWarning($"[ClassGrowth] {optionBuffType} is already selected.");
                return;
            }

            BuffType entitlement = tierData.GrowthBuffType;
            // An entitlement that is already pending is reused. A new one is granted only when the
            // pending count is zero or below, and the command stops if that grant fails.
            if (ClassGrowthSelectionService.GetPendingCount(player.Core, entitlement) <= 0
                && !ClassGrowthSelectionService.TryGrantEntitlement(player.Core, entitlement))
            {
                Debug.LogWarning(
                    "[ClassGrowth] No additional entitlement can be granted.");
                return;
            }

            // Nothing here undoes the grant above when the commit fails, so a freshly granted
            // entitlement stays pending for a later choice.
            if (!ClassGrowthSelectionService.TryCommitOption(
                    player.Core,
                    entitlement,
                    optionBuffType))
            {
                Debug.LogWarning(
                    $"[ClassGrowth] Failed to commit {optionBuffType}; the entitlement remains pending.");
                return;
            }

            Debug.Log(
                $"[ClassGrowth] Selected {optionBuffType} through entitlement and selection commit.");
        }
    }
}
