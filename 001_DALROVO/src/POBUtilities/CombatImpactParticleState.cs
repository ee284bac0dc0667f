/*
 * Scales a particle object by the current combat-impact particle multiplier and puts its original
 * scale back when the object is disabled.
 */
using System;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DALROVO.POBUtilities
{
    public sealed class CombatImpactParticleState : MonoBehaviour
    {
        private Vector3 baseline;
        private bool applied;

        public static void Apply(GameObject particle)
        {
            // Nothing happens for a missing object, the standard profile, or a VFX intensity of
            // zero or below.
            if (!particle || CombatImpactProfile.IsStandard || SettingPanel.VFXIntensity <= 0f)
            {
                return;
            }

            var state = particle.GetComponent<CombatImpactParticleState>();
            if (!state)
            {
                state = particle.AddComponent<CombatImpactParticleState>();
            }

            state.ApplyScale(CombatImpactProfile.Current.Particle);
        }

        /// <summary>
        /// The baseline is captured only on the first call after a restore, so repeated calls never
        /// compound. With baseline 1 and multiplier 1.5, two calls still give 1.5, not 2.25.
        /// </summary>
        public void ApplyScale(float multiplier)
        {
            if (!applied)
            {
                baseline = transform.localScale;
            }

            applied = true;
            transform.localScale = baseline * multiplier;
        }

        /// <summary>
        /// Restoring on disable means a reused object starts again from its original scale.
        /// </summary>
        private void OnDisable()
        {
            RestoreScale();
        }

        public void RestoreScale()
        {
            if (applied)
            {
                transform.localScale = baseline;
            }

            applied = false;
        }
    }
}
