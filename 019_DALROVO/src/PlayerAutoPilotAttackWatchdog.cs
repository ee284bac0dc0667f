/*
 * Detects an engaged target whose health stops falling and marks it suppressed for a while. Tick
 * runs once per frame and returns the updated state, which the caller keeps and passes back next
 * frame. IsSuppressed reads that state to tell whether attacking a given target is on hold.
 */
using UnityEngine;

namespace DALROVO
{
    public static class PlayerAutoPilotAttackWatchdog
    {
        public const int NoProgressTriggerFrames = 240;   // ~4s @ 60fps
        public const int SuppressDurationFrames = 300;    // ~5s
        public const int EngageGapToleranceFrames = 30;   // ~0.5s of harmless engage flicker
        private const float HealthProgressEpsilon = 0.01f;

        public static PlayerAutoPilotAttackWatchdogState Tick(
            PlayerAutoPilotAttackWatchdogState state,
            int frameCount,
            bool engaging,
            int targetId,
            float targetHealth)
        {
            if (!engaging)
            {
                state.NonEngagedFrames++;
                // Only a gap longer than 30 consecutive frames forgets the target; a shorter
                // flicker keeps the progress count.
                if (state.NonEngagedFrames > EngageGapToleranceFrames)
                {
                    state.TargetId = 0;
                    state.NoProgressFrames = 0;
                }
                return state;
            }

            state.NonEngagedFrames = 0;

            if (targetId != state.TargetId)
            {
                state.TargetId = targetId;
                state.LastHealth = targetHealth;
                state.NoProgressFrames = 0;
                return state;
            }

            // A rise in health, or a drop of 0.01 or less, counts as no progress.
            if (targetHealth < state.LastHealth - HealthProgressEpsilon)
            {
                state.LastHealth = targetHealth;
                state.NoProgressFrames = 0;
                return state;
            }

            state.LastHealth = targetHealth;
            state.NoProgressFrames++;

            if (state.NoProgressFrames < NoProgressTriggerFrames)
            {
                return state;
            }

            state.SuppressedTargetId = targetId;
            // If this triggers on frame 1000, the target stays suppressed through frame 1300. The
            // target is kept, so 240 more stalled frames extend the suppression.
            state.SuppressUntilFrame = frameCount + SuppressDurationFrames;
            state.NoProgressFrames = 0;
            return state;
        }

        public static bool IsSuppressed(in PlayerAutoPilotAttackWatchdogState state, int targetId, int frameCount)
        {
            return targetId != 0
                   && state.SuppressedTargetId == targetId
                   && frameCount <= state.SuppressUntilFrame;
        }
    }
}
