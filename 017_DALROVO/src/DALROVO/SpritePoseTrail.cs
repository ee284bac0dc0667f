/*
 * Leaves fading copies of a body sprite's pose behind it, drawn with a fixed set of echo
 * SpriteRenderers that a SpritePoseHistory manages. Begin picks the source, and the caller then
 * invokes Advance each frame with its own delta. Advance copies the source pose every
 * sampleInterval seconds and ages the echoes already captured. When emission stops, captured
 * echoes keep fading until none remain, and Advance's return value tells the caller when to stop.
 * Clear, which also runs on disable, hides every echo at once.
 */
using UnityEngine;
using TelnoLio.Render;

namespace DALROVO
{
    /// <summary>
    /// Emits pooled pose echoes from a copy of any live body SpriteRenderer. No gameplay component is
    /// added to or moved between body objects.
    /// </summary>
    public sealed class SpritePoseTrail : MonoBehaviour
    {
        [SerializeField, Min(0.005f)] private float sampleInterval = 0.025f;
        [SerializeField, Min(0.01f)] private float lifetime = 0.14f;
        [SerializeField] private Color tint = new Color(1f, 0.12f, 0.16f, 0.32f);
        [SerializeField] private SpriteRenderer[] echoes;

        private SpriteRenderer source;
        private SpritePoseHistory history;
        private float sampleAge;
        private bool emitting;


        public void Begin(SpriteRenderer sprite)
        {
            Clear();
            source = sprite;
            // Emission needs a live source and at least one echo renderer.
            emitting = source && echoes != null && echoes.Length > 0;
            if (!emitting) return;
            // A single empty echo slot cancels emission for this Begin.
            for (int i = 0; i < echoes.Length; i++) if (!echoes[i]) { StopEmission(); return; }
            // The history is built on the first Begin and reused by later calls.
            history ??= new SpritePoseHistory(echoes);
        }

        /// <summary>Advances displayed samples independently of the source Animator.</summary>
        public bool Advance(float delta, float intensity = 1f)
        {
            if (history == null) return false;
            // A negative, NaN or infinite delta counts as zero, so nothing ages and no sample is
            // taken.
            if (delta < 0f || float.IsNaN(delta) || float.IsInfinity(delta)) delta = 0f;
            history.Advance(delta, intensity);
            // If the source is destroyed or deactivated, new captures stop, but existing echoes
            // keep fading.
            if (emitting && (!source || !source.gameObject.activeInHierarchy)) StopEmission();
            sampleAge += Mathf.Max(0f, delta);
            // The floors mirror the Min attributes. At most one capture happens per call: with an
            // interval of 0.025 and sampleAge 0.06, one pose is taken and 0.01 carries over.
            if (emitting && delta > 0f && sampleAge >= Mathf.Max(0.005f, sampleInterval))
            {
                sampleAge %= Mathf.Max(0.005f, sampleInterval);
                // The live source is never reparented or mutated; only its current pose is copied.
                history.TryCapture(source, Mathf.Max(0.01f, lifetime), tint);
                // A zero-time pass runs the history update again after the new sample is added,
                // without spending time.
                history.Advance(0f, intensity);
            }
            // True while capturing or while any echo is still visible.
            return emitting || history.ActiveCount > 0;
        }

        public void StopEmission()
        {
            // Only stops new captures; echoes already captured stay in the history.
            emitting = false;
            source = null;
            sampleAge = 0f;
        }

        public void Clear()
        {
            StopEmission();
            history?.Clear();
            if (echoes == null) return;
            foreach (var echo in echoes)
            {
                if (!echo) continue;
                // Blanks each echo directly, including any echo the history is not tracking.
                echo.enabled = false;
                echo.sprite = null;
            }
        }

        private void OnDisable() => Clear();
    }
}
