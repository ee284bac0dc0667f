/*
 * Console commands that drive TALVOLIX.IdleModeController and read or alter the static state of
 * TALVOLIX.IdleFormula. Enter and exit pass straight to the controller singleton after a null
 * check. Info builds a table of base, idle-granted and snapshot amounts for each resource type.
 * Grant and test fake elapsed idle time by moving IdleFormula.EnterTime back by cycles ×
 * cycleSeconds. Test then calls TickAndGrant and reports how many cycles were added. Both need
 * IdleFormula.Profile set with a positive cycleSeconds, which they check first.
 */
using System;
using System.Collections.Generic;
using System.Text;
using QFSW.QC;
using UnityEngine;

namespace DALROVO
{
    internal static class IdleModeConsoleCommands
    {
        [Command("pob-idle-enter", "Force enter idle mode. wallpaper=true keeps main cursor; wallpaper=false releases main cursor.", QFSW.QC.MonoTargetType.Single)]
        static void IdleEnter(bool wallpaper = false)
        {
            // The singleton instance can be null, for example when no controller exists in the
            // scene. The command then warns and does nothing.
            var ctrl = global::MonoSingleton<TALVOLIX.IdleModeController>.Instance;
            if (ctrl == null)
            {
                Debug.LogWarning("[ConsoleCode] IdleModeController 不存在");
                return;
            }
            ctrl.Enter(wallpaper);
        }

        [Command("pob-idle-exit", "Force exit idle mode, revert to Hub.", QFSW.QC.MonoTargetType.Single)]
        static void IdleExit()
        {
            var ctrl = global::MonoSingleton<TALVOLIX.IdleModeController>.Instance;
            if (ctrl == null)
            {
                Debug.LogWarning("[ConsoleCode] IdleModeController 不存在");
                return;
            }
            ctrl.Exit();
        }

        [Command("pob-idle-info", "Print current idle mode state.", QFSW.QC.MonoTargetType.Single)]
        static void IdleInfo()
        {
            var ctrl = global::MonoSingleton<TALVOLIX.IdleModeController>.Instance;
            var sb = new StringBuilder();
            sb.AppendLine("=== IdleMode Info ===");

            // The reward column's source starts empty and is filled from GrantedRewards only while
            // idle is active. Otherwise every row shows "-" for rewards.
            var zeroResources = new Dictionary<ResourceType, int>();
            IReadOnlyDictionary<ResourceType, int> baseResources;
            if (ctrl != null && ctrl.IsActive)
            {
                var elapsed = TALVOLIX.IdleFormula.GetSessionElapsed();
                var profile = TALVOLIX.IdleFormula.Profile;
                sb.AppendLine($"Theme: {ctrl.CurrentTheme?.name ?? "null"} (index={ctrl.ThemeIndex})");
                sb.AppendLine(TALVOLIX.IdleFormula.HasRewardTarget
                    ? $"TargetSlot: {TALVOLIX.IdleFormula.BoundSlotIndex}"
                    : "TargetSlot: none (rewards disabled)");
                // Hours come from TotalHours cast to int, so 26 hours 5 minutes 9 seconds prints
                // as 26:05:09 instead of wrapping to 02.
                sb.AppendLine($"Elapsed: {(int)elapsed.TotalHours:00}:{elapsed.Minutes:00}:{elapsed.Seconds:00}");
                // If there is no profile, both cycle length and maximum print as 0.
                sb.AppendLine($"Cycles: {TALVOLIX.IdleFormula.GrantedCycles} (cycle={profile?.cycleSeconds ?? 0}s, max={profile?.maxIdleSeconds ?? 0}s)");
                foreach (var kvp in TALVOLIX.IdleFormula.GrantedRewards)
                    zeroResources[kvp.Key] = kvp.Value;
            }
            else
            {
                sb.AppendLine("(未在挂机中)");
            }

            // The snapshots are read even when idle is inactive. A null snapshot is handled by
            // GetResourceAmount, which returns 0.
            baseResources = TALVOLIX.IdleFormula.BaseResourcesSnapshot;
            IReadOnlyDictionary<ResourceType, int> curResources = TALVOLIX.IdleFormula.CurrentResourcesSnapshot;

            sb.AppendLine("--- 资源明细 ---");
            sb.AppendLine($"  {"类型",-16} {"基础",10}  {"挂机收益",10}  {"当前(快照)",12}");
            // Every ResourceType value is checked. A row is skipped only when its base, reward and
            // current amounts are all zero.
            foreach (ResourceType rt in Enum.GetValues(typeof(ResourceType)))
            {
                int cur = GetResourceAmount(curResources, rt);
                int add = GetResourceAmount(zeroResources, rt);
                int bas = GetResourceAmount(baseResources, rt);
                if (cur == 0 && bas == 0 && add == 0) continue;
                // Only a positive reward gets a sign and group separators, for example +1,234.
                // Zero or a negative reward prints "-".
                string delta = add > 0 ? $"+{add:N0}" : "-";
                sb.AppendLine($"  {rt,-16} {bas,10:N0}  {delta,10}  {cur,12:N0}");
            }

            Debug.Log(sb.ToString());
        }

        /// <summary>
        /// Returns 0 for a null dictionary or a missing key, so callers never need their own null
        /// check.
        /// </summary>
        static int GetResourceAmount(IReadOnlyDictionary<ResourceType, int> resources, ResourceType type)
        {
            return resources != null && resources.TryGetValue(type, out var amount)
                ? amount
                : 0;
        }

        [Command("pob-idle-grant", "Simulate offline idle cycles without changing the idle UI. cycles = number of cycles to grant.", QFSW.QC.MonoTargetType.Single)]
        static void IdleGrant(int cycles = 1)
        {
            var profile = TALVOLIX.IdleFormula.Profile;
            if (profile == null)
            {
                Debug.LogWarning("[ConsoleCode] IdleFormula.Profile 为 null，请先进入挂机");
                return;
            }
            if (profile.cycleSeconds <= 0f)
            {
                Debug.LogWarning("[ConsoleCode] cycleSeconds <= 0");
                return;
            }
            // Only EnterTime moves; no grant is called here. With cycles 3 and cycleSeconds 60,
            // EnterTime becomes UtcNow minus 180 seconds. A negative cycle count pushes EnterTime
            // into the future.
            TALVOLIX.IdleFormula.EnterTime = TALVOLIX.IdleFormula.Clock.UtcNow.AddSeconds(-(cycles * profile.cycleSeconds));
        }

        [Command("pob-idle-test", "Simulate idle cycles and trigger ResourceHub updates. Requires active idle mode.", QFSW.QC.MonoTargetType.Single)]
        static void IdleTest(int cycles = 1)
        {
            var profile = TALVOLIX.IdleFormula.Profile;
            // Checks the profile and cycle length together. Unlike IdleGrant, it gives one warning
            // for both cases.
            if (profile == null || profile.cycleSeconds <= 0f)
            {
                Debug.LogWarning("[IdleTest] 请先进入挂机模式");
                return;
            }

            // The count before the tick is kept so the report shows what this call added. That
            // number can differ from the requested cycles.
            int prevCycles = TALVOLIX.IdleFormula.GrantedCycles;

            TALVOLIX.IdleFormula.EnterTime = TALVOLIX.IdleFormula.Clock.UtcNow.AddSeconds(-(cycles * profile.cycleSeconds));
            TALVOLIX.IdleFormula.TickAndGrant();

            int newCycles = TALVOLIX.IdleFormula.GrantedCycles;
            var sb = new StringBuilder();
            sb.AppendLine($"[IdleTest] 触发 {newCycles - prevCycles} 个周期 (请求={cycles})");
            // Only positive rewards are listed. Each one appears as a TextMeshPro sprite tag named
            // after the resource type, followed by the amount.
            foreach (var kvp in TALVOLIX.IdleFormula.GrantedRewards)
                if (kvp.Value > 0)
                    sb.Append($"  <sprite name={kvp.Key}> +{kvp.Value:N0}");

            Debug.Log(sb.ToString());
        }
    }
}
