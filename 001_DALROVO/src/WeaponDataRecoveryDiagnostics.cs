/*
 * Keeps per-session failure counts for weapon data loads and logs each failure with its running
 * attempt number, raising a UI alert only on the first failure of each non-blank id. Both
 * collections are static and are cleared at subsystem registration, so counts and alerts start
 * fresh each time play begins.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO
{
    internal static class WeaponDataRecoveryDiagnostics
    {
        static readonly Dictionary<string, int> failureCounts = new Dictionary<string, int>(StringComparer.Ordinal);
        static readonly HashSet<string> alertedWeaponIds = new HashSet<string>(StringComparer.Ordinal);

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetForSubsystemRegistration()
        {
            failureCounts.Clear();
            alertedWeaponIds.Clear();
        }

        internal static void LogStart(string weaponId, string holder)
        {
        }

        internal static void LogSuccess(string weaponId, string holder)
        {
        }

        internal static void LogDiscarded(string weaponId, string holder)
        {
            Debug.LogWarning($"[WeaponDataRecovery] stale result discarded id={weaponId}, holder={holder}");
        }

        internal static void ReportFailure(string weaponId, string holder, Exception exception = null)
        {
            // Blank ids share one key for counting, so a null id and "  " add to the same tally.
            string safeWeaponId = string.IsNullOrWhiteSpace(weaponId) ? "<missing>" : weaponId;
            int attempts = failureCounts.TryGetValue(safeWeaponId, out int currentAttempts)
                ? currentAttempts + 1
                : 1;
            failureCounts[safeWeaponId] = attempts;
            Debug.LogWarning(
                $"[WeaponDataRecovery] failed id={safeWeaponId}, holder={holder}, attempts={attempts}, " +
                $"error={(exception == null ? "<load returned null>" : exception.GetType().Name)}");
            if (exception != null)
                Debug.LogException(exception);

            // Blank ids never alert, and HashSet.Add returns false for an id that has already
            // alerted, so each id alerts at most once per session.
            if (!string.IsNullOrWhiteSpace(weaponId) && alertedWeaponIds.Add(weaponId))
                POBAlert.WarningUITable("WeaponDataRecoveryFailed", 2f);
        }
    }
}
