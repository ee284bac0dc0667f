/*
 * Before the first scene loads, hooks two delegates into PausePanel. The abandon-raid button then
 * shows only when the feature is enabled, the run mode is Extraction, a service exists and its
 * base status reports an active raid. Pressing the button asks the termination bridge to abandon
 * the raid.
 */
using UnityEngine;
using UnityEngine.Events;

namespace DALROVO.Extraction
{
    internal static class ExtractionPausePanelBridge
    {
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        internal static void RegisterHooks()
        {
            PausePanel.ShouldShowAbandonRaidButton = HasAbandonableActiveRaid;
            PausePanel.AbandonRaidAction = AbandonActiveRaid;
        }

        private static bool HasAbandonableActiveRaid()
        {
            return ExtractionFeatureSwitch.Enabled &&
                POBSceneManager.CurrentRunMode == GameRunMode.Extraction &&
                ExtractionRuntimeContext.TryGetService(out var service) &&
                service.TryGetBaseStatus(out var status) &&
                status.HasActiveRaid;
        }

        private static void AbandonActiveRaid()
        {
            // The outcome is ignored.
            ExtractionRaidTerminationBridge.TryAbandonActiveRaid(out _);
        }
    }
}
