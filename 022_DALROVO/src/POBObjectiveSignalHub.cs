/*
 * Central static event that every objective signal passes through. Emit validates the event name,
 * target id and amount, captures a context when none is given, and can drop signals raised during
 * training. It then trims the name and target and invokes all subscribers synchronously.
 */
using System;
using UnityEngine;

namespace DALROVO
{
    public static class POBObjectiveSignalHub
    {
        public static event Action<POBObjectiveSignal> SignalEmitted;

        /// <summary>
        /// Clears all subscribers at Unity's subsystem-registration load stage, so handlers left
        /// from an earlier play session aren't invoked.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void Reset()
        {
            SignalEmitted = null;
        }

        public static bool Emit(
            string eventName,
            string targetId,
            int amount = 1,
            bool ignoreTrainingRoom = true,
            POBObjectiveSignalContext? context = null)
        {
            if (string.IsNullOrWhiteSpace(eventName))
            {
                return false;
            }

            if (string.IsNullOrWhiteSpace(targetId))
            {
                return false;
            }

            if (amount <= 0)
            {
                return false;
            }

            // The context is captured before the training check, so when a caller passes none the
            // check sees the current scene.
            POBObjectiveSignalContext resolvedContext = context ?? POBObjectiveSignalContext.Capture();
            if (ignoreTrainingRoom && IsTrainingContext(resolvedContext))
            {
                return false;
            }

            POBObjectiveSignal signal = new POBObjectiveSignal(
                eventName.Trim(),
                NormalizeTargetId(targetId),
                amount,
                resolvedContext);

            SignalEmitted?.Invoke(signal);
            return true;
        }

        /// <summary>
        /// Unlike Emit, this doesn't ignore training rooms by default. It initializes the adapter
        /// first so the signal has a listener.
        /// </summary>
        public static bool EmitAchievementUnlocked(string achievementId, bool ignoreTrainingRoom = false)
        {
            if (string.IsNullOrWhiteSpace(achievementId))
            {
                return false;
            }

            POBObjectiveAchievementAdapter.EnsureInitialized();
            return Emit("POB.Objective.AchievementUnlocked", achievementId, 1, ignoreTrainingRoom);
        }

        private static bool IsTrainingContext(POBObjectiveSignalContext context)
        {
            return TrainingService.IsTrainingActive
                || context.RunMode == GameRunMode.Training
                || context.RoomType == RoomType.TrainingRoom;
        }

        private static string NormalizeTargetId(string targetId)
        {
            return targetId.Trim();
        }
    }
}
