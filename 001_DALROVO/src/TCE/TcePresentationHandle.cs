/*
 * Owns the objects the player built for one replay. Update runs once a frame from the runner and
 * first right after Play. It turns clock time into an alpha, tints the renderers, and calls
 * Dispose once Duration has passed. Dispose is guarded so it can be reached more than once.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using Object = UnityEngine.Object;

namespace TelnoLio.TCE.Presentation
{
    /// <summary>
    /// A running presentation. Each update reads the clock, applies the tint at the current alpha
    /// and disposes the presentation once its duration has passed; disposing destroys its object
    /// and materials and releases the snapshot.
    /// </summary>
    public sealed class TcePresentationHandle : IDisposable
    {
        private readonly GameObject root;
        private readonly TceVisualSnapshot snapshot;
        private readonly TcePresentationPlaybackSettings settings;
        private readonly ITceClock clock;
        private readonly List<Renderer> renderers;
        private readonly List<Material> materials;
        /// <summary>
        /// Taken on the same clock at construction, so Elapsed counts from when Play built the
        /// presentation.
        /// </summary>
        private readonly float startTime;

        internal TcePresentationHandle(GameObject root, TceVisualSnapshot snapshot, TcePresentationPlaybackSettings settings, ITceClock clock, List<Renderer> renderers, List<Material> materials)
        {
            this.root = root;
            this.snapshot = snapshot;
            this.settings = settings;
            this.clock = clock;
            this.renderers = renderers;
            this.materials = materials;
            startTime = Now;
        }

        public bool IsDisposed { get; private set; }
        public float Elapsed { get; private set; }
        public float Alpha { get; private set; } = 1f;

        private float Now => clock != null ? clock.Now : Time.time;

        internal void Update()
        {
            if (IsDisposed)
                return;
            // Clamped at 0 in case the clock reads earlier than the start. With FadeDelay 0.2,
            // FadeDuration 0.5, no curve and a white tint, an Elapsed of 0.45 gives t = 0.5, an
            // alpha of 0.5 and a colour alpha of 0.5.
            Elapsed = Mathf.Max(0f, Now - startTime);
            Alpha = settings.EvaluateAlpha(Elapsed);
            var color = settings.Tint;
            color.a *= Alpha;
            if (settings.FadeTintRgbWithAlpha)
            {
                color.r *= Alpha;
                color.g *= Alpha;
                color.b *= Alpha;
            }
            foreach (var renderer in renderers)
            {
                if (!renderer)
                    continue;
                if (settings.ApplySpriteRendererColor && renderer is SpriteRenderer sprite)
                    sprite.color = color;
                var material = renderer.sharedMaterial;
                // Only materials this presentation copied are tinted, so a renderer's default or
                // shared material is left unchanged.
                if (material && materials.Contains(material) && !string.IsNullOrEmpty(settings.TintPropertyName))
                    material.SetColor(settings.TintPropertyName, color);
            }
            // The last update still applies the final tint before the objects are destroyed.
            if (Elapsed >= settings.Duration)
                Dispose();
        }

        public void Dispose()
        {
            if (IsDisposed)
                return;
            // Set before destroying the root, so the runner's OnDestroy calling Dispose again
            // returns at once.
            IsDisposed = true;
            if (root)
                Object.Destroy(root);
            foreach (var material in materials)
            {
                if (material)
                    Object.Destroy(material);
            }
            materials.Clear();
            snapshot.Dispose();
        }
    }
}
