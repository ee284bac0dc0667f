/*
 * Moves a lightning arc group through Active, PostReleaseHold, Fade and Complete, turning elapsed
 * time into a group alpha. Callers Reset it first and call Advance each frame; BeginRelease leaves
 * Active early. Because it is a mutable struct, it must be updated where it is stored, since calls
 * made on a copy leave the stored value unchanged.
 */
using UnityEngine;

namespace DALROVO.Projectiles
{
    /// <summary>Playback state of a lightning arc group.</summary>
    public struct LightningArcPlaybackState
    {
        private float activeElapsed;
        private float phaseElapsed;
        public LightningArcPlaybackPhase Phase { get; private set; }

        public void Reset()
        {
            activeElapsed = 0f;
            phaseElapsed = 0f;
            Phase = LightningArcPlaybackPhase.Active;
        }

        public void BeginRelease() => BeginReleaseWithHold(0f);

        /// <summary>Freezes the finished charge briefly before the release fade.</summary>
        public void BeginReleaseWithHold(float additionalHoldDuration)
        {
            // Only an Active group can enter the hold this way, so repeated release calls do not
            // restart it.
            if (Phase != LightningArcPlaybackPhase.Active) return;
            // PostReleaseHold is phase-relative. A negative offset lengthens
            // the hold before the fade; zero keeps the default hold.
            phaseElapsed = -Mathf.Max(0f, additionalHoldDuration);
            Phase = LightningArcPlaybackPhase.PostReleaseHold;
        }

        /// <summary>Returns the group alpha after advancing time.</summary>
        public float Advance(
            float deltaTime,
            float maxActiveDuration,
            float holdDuration,
            float fadeDuration)
        {
            if (Phase == LightningArcPlaybackPhase.Complete) return 0f;
            // A NaN or negative step counts as no time, and Active always lasts at least .01.
            var timeLeft = float.IsNaN(deltaTime) || deltaTime < 0f ? 0f : deltaTime;
            maxActiveDuration = Mathf.Max(.01f, maxActiveDuration);
            holdDuration = Mathf.Max(0f, holdDuration);
            fadeDuration = Mathf.Max(0f, fadeDuration);

            // Leftover time carries into the next phase within the same call. For example, with
            // max active 1 and .9 already elapsed, hold .1, fade .5 and a .3 step: .1 ends Active,
            // .1 ends the hold, and .1 into the fade returns .8.
            while (true)
            {
                switch (Phase)
                {
                    case LightningArcPlaybackPhase.Fade:
                        if (fadeDuration <= 0f)
                        {
                            Phase = LightningArcPlaybackPhase.Complete;
                            return 0f;
                        }
                        phaseElapsed += timeLeft;
                        return phaseElapsed >= fadeDuration
                            ? (Phase = LightningArcPlaybackPhase.Complete, 0f).Item2
                            : 1f - phaseElapsed / fadeDuration;

                    case LightningArcPlaybackPhase.Active:
                        var remainingActive = maxActiveDuration - activeElapsed;
                        if (timeLeft < remainingActive)
                        {
                            activeElapsed += timeLeft;
                            return 1f;
                        }
                        // If maxActiveDuration has dropped below activeElapsed, remainingActive is
                        // negative and no time is consumed.
                        timeLeft -= Mathf.Max(0f, remainingActive);
                        activeElapsed = maxActiveDuration;
                        phaseElapsed = 0f;
                        Phase = LightningArcPlaybackPhase.PostReleaseHold;
                        break;

                    case LightningArcPlaybackPhase.PostReleaseHold:
                        // After BeginReleaseWithHold, phaseElapsed starts below zero, so the
                        // remaining hold is holdDuration plus the extra hold.
                        var remainingHold = holdDuration - phaseElapsed;
                        if (timeLeft < remainingHold)
                        {
                            phaseElapsed += timeLeft;
                            return 1f;
                        }
                        timeLeft -= Mathf.Max(0f, remainingHold);
                        phaseElapsed = 0f;
                        Phase = LightningArcPlaybackPhase.Fade;
                        break;

                    default:
                        return 0f;
                }
            }
        }
    }
}
