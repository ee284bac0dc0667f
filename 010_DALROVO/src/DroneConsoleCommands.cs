/*
 * Console commands that inspect and change the player's drone setup through DroneSelectionManager
 * and the loaded DroneConfig. The list command builds one multi-line report covering system unlock
 * state, each configured drone and, per talent tier, the chosen talent and every choice's lock
 * state. The unlock toggle, drone selection, no-drone selection and reset commands each call
 * RefreshRuntimeGrantIfPlayerExists after a change succeeds. Talent selection does not make that
 * call. Selection state lives in the profile returned by LoadProfile and in the build returned by
 * ResolveSelectedBuild.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;
using QFSW.QC;
using UnityEngine;

namespace DALROVO
{
    internal static class DroneConsoleCommands
    {
        [Command("pob-drone-list")]
        private static void ListDrones()
        {
            var config = POBAssets.DroneConfig;
            // Unity's implicit bool conversion means a missing or destroyed config asset stops the
            // command here.
            if (!config)
            {
                Debug.LogWarning("[Drone] DroneConfig is not loaded.");
                return;
            }

            var profile = DroneSelectionManager.LoadProfile();
            var sb = new StringBuilder();
            sb.AppendLine("=== Drone List ===");
            var runtimeBuild = DroneSelectionManager.ResolveSelectedBuild();
            // The literal "__none__" stored as the selected id marks an explicit choice of no
            // drone, which is different from an empty id.
            bool droneNoneSelected =
                profile.SelectedDroneId == "__none__";
            string selected = droneNoneSelected
                ? "<none>"
                : string.IsNullOrWhiteSpace(profile.SelectedDroneId)
                    ? runtimeBuild.Drone?.Id ?? string.Empty
                    : profile.SelectedDroneId;
            sb.AppendLine(
                $"SystemUnlocked={config.IsSystemUnlocked}, DebugSystemUnlockOverride={config.DebugSystemUnlockOverride}, SelectedBase={selected}");
            // The "none" pseudo-entry is printed ahead of the real drones so the explicit no-drone
            // choice appears in the list too.
            sb.AppendLine(
                $"none | selected={droneNoneSelected}");

            foreach (DroneDataSO drone in DroneSelectionManager.GetConfiguredDrones(config))
            {
                // While no drone is chosen, no drone row is marked selected, even if an id would
                // otherwise match.
                bool selectedDrone = !droneNoneSelected && drone.Id == selected;
                bool selectable =
                    DroneSelectionManager.CanSelectDrone(config, drone.Id);
                sb.AppendLine(
                    $"{drone.Id} | selected={selectedDrone} | selectable={selectable} | unlocked={drone.IsUnlocked} | entity={drone.EntityName} | count={drone.TargetCount}");
                // A drone with no tier list still gets its own row. Only its talent lines are
                // skipped.
                if (drone.TalentTiers == null)
                {
                    continue;
                }

                foreach (DroneTalentTierData tier in drone.TalentTiers)
                {
                    if (tier == null)
                    {
                        continue;
                    }

                    // When the profile holds no selected talent for this tier, the talent column
                    // is left empty.
                    string talent = DroneSelectionManager.TryGetSelectedTalent(
                        profile,
                        config,
                        drone.Id,
                        tier,
                        out DroneTalentDataSO selectedTalent)
                        ? selectedTalent.Id
                        : string.Empty;
                    // The Where filter uses Unity's object truthiness, so null or destroyed talent
                    // assets are left out of the choices column.
                    string choices = tier.Choices == null
                        ? string.Empty
                        : string.Join(
                            ",",
                            tier.Choices
                                .Where(talent => talent)
                                .Select(talent =>
                                    $"{talent.Id}:{(DroneSelectionManager.IsTalentUnlockedForSelection(config, talent) ? "unlocked" : "locked")}"));
                    sb.AppendLine($"  tier={tier.TierId} | talent={talent} | choices={choices}");
                }
            }

            Debug.Log(sb.ToString());
        }

        [Command("pob-drone-debug-unlock")]
        private static void ToggleDroneSystemUnlock(bool unlock = true)
        {
            var config = POBAssets.DroneConfig;
            if (!config)
            {
                Debug.LogWarning("[Drone] DroneConfig is not loaded.");
                return;
            }

            config.SetDebugSystemUnlockOverride(unlock);
            DroneSelectionManager.RefreshRuntimeGrantIfPlayerExists();
            // Override, natural requirement and effective unlock are logged side by side so the
            // effect of the override on the effective value can be compared.
            Debug.Log(
                $"[Drone] DebugSystemUnlockOverride={config.DebugSystemUnlockOverride}. " +
                $"NaturalSystemUnlocked={config.SystemUnlockRequirement.IsSatisfied()}. " +
                $"EffectiveSystemUnlocked={config.IsSystemUnlocked}");
        }

        [Command("pob-drone-select")]
        private static void SelectDrone(
            [POBConsoleId(POBConsoleIdKind.Drone)]
            string droneId)
        {
            if (!DroneSelectionManager.TrySelectDrone(droneId))
            {
                Debug.LogWarning($"[Drone] Cannot select drone: {droneId}");
                return;
            }

            DroneSelectionManager.RefreshRuntimeGrantIfPlayerExists();
            Debug.Log($"[Drone] Selected base={droneId}");
        }

        [Command("pob-drone-select-none")]
        private static void SelectNoDrone()
        {
            if (!DroneSelectionManager.TrySelectNoDrone())
            {
                Debug.LogWarning("[Drone] Cannot disable drone selection.");
                return;
            }

            DroneSelectionManager.RefreshRuntimeGrantIfPlayerExists();
            Debug.Log(
                "[Drone] Selected base=<none>");
        }

        [Command("pob-drone-reset")]
        private static void ClearDroneSelection()
        {
            // The reset is followed straight away by the runtime refresh, which runs only if a
            // player exists.
            DroneSelectionManager.ClearSelection();
            DroneSelectionManager.RefreshRuntimeGrantIfPlayerExists();
            Debug.Log("[Drone] Reset drone state and restored default selection.");
        }

        [Command("pob-drone-select-talent")]
        private static void SelectDroneTalent(
            [POBConsoleId(POBConsoleIdKind.DroneTier)]
            string tierId,
            [POBConsoleId(POBConsoleIdKind.DroneTalent)]
            string talentId)
        {
            var runtimeBuild = DroneSelectionManager.ResolveSelectedBuild();
            // The talent is applied to whichever drone the resolved build currently holds. The
            // IsValid check short-circuits before runtimeBuild.Drone.Id is read, so an invalid
            // build only produces the warning.
            if (!runtimeBuild.IsValid
                || !DroneSelectionManager.TrySelectTalent(
                    runtimeBuild.Drone.Id,
                    tierId,
                    talentId))
            {
                Debug.LogWarning(
                    $"[Drone] Cannot select talent: tier={tierId}, talent={talentId}");
                return;
            }

            Debug.Log($"[Drone] Selected talent {talentId} for tier {tierId}");
        }
    }
}
