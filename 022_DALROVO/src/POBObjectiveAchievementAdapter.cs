/*
 * Routes achievement unlocks either to the achievement catalog or to the platform service, and
 * handles achievement-unlocked signals from the objective hub the same way. Initialize and Dispose
 * flip a shared flag, so HandleSignal is attached to the hub at most once and is detached only
 * while attached.
 */
using System;

namespace DALROVO
{
    internal static class POBObjectiveAchievementAdapter
    {
        private static bool initialized;

        public static void EnsureInitialized()
        {
            Initialize();
        }

        public static void Initialize()
        {
            if (initialized)
            {
                return;
            }

            initialized = true;
            POBObjectiveSignalHub.SignalEmitted += HandleSignal;
        }

        public static void Dispose()
        {
            if (!initialized)
            {
                return;
            }

            initialized = false;
            POBObjectiveSignalHub.SignalEmitted -= HandleSignal;
        }

        public static bool TryUnlockAchievement(string achievementId)
        {
            if (string.IsNullOrWhiteSpace(achievementId))
            {
                return false;
            }

            // The trimmed id is used for both the catalog lookup and the platform call, so a
            // padded id resolves the same as a bare one.
            achievementId = achievementId.Trim();
            if (POBAchievementCatalog.IsKnownCanonicalId(achievementId))
            {
                return POBAchievements.TriggerCanonical(achievementId);
            }

            IPlatformService platform = PlatformServiceFactory.Instance;
            platform.UnlockAchievementById(achievementId);
            // The platform call's own result isn't read; true only means the platform isn't named
            // Standalone and reports itself initialized.
            return platform.PlatformName != "Standalone" && platform.IsInitialized;
        }

        private static void HandleSignal(POBObjectiveSignal signal)
        {
            if (signal.EventName != "POB.Objective.AchievementUnlocked")
            {
                return;
            }

            TryUnlockAchievement(signal.TargetId);
        }
    }
}
