using System.Diagnostics;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Boot-time save preload. Runs the save restore, settings hydration and ability ban
    /// loading steps once, in order, recording how long it took and whether any step failed.
    ///
    /// Each step delegates to the SaveUtilities / SettingPanel / RuntimeUserSettings entry
    /// points; the preloader only wraps them and does not change the save-and-restore logic.
    ///
    /// May be called both from the intro flow and again later as a defensive net. Further
    /// calls are no-ops once the preload has finished.
    /// </summary>
    public static class BootSavePreloader
    {
        /// <summary>
        /// Failed still counts as finished, so a failed preload is not retried by later calls.
        /// </summary>
        enum PreloadState
        {
            NotStarted = 0,
            Running = 1,
            Completed = 2,
            Failed = 3,
        }

        /// <summary>
        /// Reset on subsystem registration so that play mode without a domain reload starts from
        /// NotStarted.
        /// </summary>
        static PreloadState state = PreloadState.NotStarted;
        static bool failureLogged;

        /// <summary>True once the preload has reached a terminal state (Completed or Failed).</summary>
        public static bool IsFinished => state == PreloadState.Completed || state == PreloadState.Failed;
        /// <summary>True only when the preload succeeded (every required step ran without exceptions).</summary>
        public static bool IsCompleted => state == PreloadState.Completed;
        /// <summary>True when at least one preload step threw.</summary>
        public static bool HasFailed => state == PreloadState.Failed;
        public static double LastDurationMs { get; private set; }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetState()
        {
            state = PreloadState.NotStarted;
            failureLogged = false;
            LastDurationMs = 0;
        }

        /// <summary>
        /// Kick off the preload during the intro flow. Safe to call multiple times;
        /// only the first call performs work.
        /// </summary>
        public static void BeginIntroPreload()
        {
            RunInternal();
        }

        /// <summary>
        /// Defensive fallback. If the preload already ran, this is a no-op; otherwise it
        /// runs all steps synchronously.
        /// </summary>
        public static void EnsureCompleted()
        {
            RunInternal();
        }

        static void RunInternal()
        {
            // The Running check stops a call made from inside a step from starting the sequence
            // again.
            if (IsFinished || state == PreloadState.Running)
            {
                return;
            }

            state = PreloadState.Running;
            // Each step runs even after an earlier one fails, and one failure is enough to mark
            // the whole preload as Failed.
            var hadFailure = false;
            var stopwatch = Stopwatch.StartNew();
            try
            {
                // Save data is restored first so the settings reload and ban loaders below
                // see hydrated SaveData values.
                hadFailure |= !RunStep(SaveUtilities.RecoverLegacySaveBlockedByPlaceholderSlots, nameof(SaveUtilities.RecoverLegacySaveBlockedByPlaceholderSlots));
                hadFailure |= !RunStep(SaveUtilities.CheckAndRestoreSaveData, nameof(SaveUtilities.CheckAndRestoreSaveData));

                // Reload gameplay settings and pre-load ability bans from the restored SaveData.
                hadFailure |= !RunStep(SettingPanel.ReloadGameplaySettingsFromSave, nameof(SettingPanel.ReloadGameplaySettingsFromSave));
                hadFailure |= !RunStep(SaveUtilities.LoadWeaponBan, nameof(SaveUtilities.LoadWeaponBan));
                hadFailure |= !RunStep(SaveUtilities.LoadCardBan, nameof(SaveUtilities.LoadCardBan));
                hadFailure |= !RunStep(SaveUtilities.LoadNegativeEffectCardBan, nameof(SaveUtilities.LoadNegativeEffectCardBan));

                // RuntimeUserSettings reload depends on SaveData being populated.
                hadFailure |= !RunStep(RuntimeUserSettings.ReloadSnapshot, nameof(RuntimeUserSettings.ReloadSnapshot));
                hadFailure |= !RunStep(RuntimeUserSettings.ApplyEarlyDisplay, nameof(RuntimeUserSettings.ApplyEarlyDisplay));
            }
            finally
            {
                // In the finally block, so the state always leaves Running, even if something
                // outside RunStep throws.
                stopwatch.Stop();
                LastDurationMs = stopwatch.Elapsed.TotalMilliseconds;
                state = hadFailure ? PreloadState.Failed : PreloadState.Completed;
                LogDuration();
            }
        }

        /// <summary>
        /// Catches every exception, so one throwing step cannot stop the ones after it.
        /// </summary>
        static bool RunStep(System.Action action, string stepName)
        {
            try
            {
                action();
                return true;
            }
            catch (System.Exception ex)
            {
                LogFailure(stepName, ex);
                return false;
            }
        }

        static void LogFailure(string stepName, System.Exception ex)
        {
            // Only the first failure in a session is logged; later failures still count toward
            // Failed, but nothing is logged for them.
            if (failureLogged)
            {
                return;
            }
            failureLogged = true;
            UnityEngine.Debug.LogWarning($"[BootSavePreloader] {stepName} failed: {ex.Message}");
        }

        static void LogDuration()
        {
        }
    }
}
