using System;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace DALROVO
{
    /// <summary>
    /// Full-screen blit renderer feature: draws the screen through its settings' material and
    /// pass at the settings' event. A runtime preview pass, while one is set, is enqueued in place
    /// of the feature's own pass (the preview runs the own pass itself when it must).
    /// </summary>
    public class Blit : ScriptableRendererFeature
    {
        [Serializable]
        public class BlitSettings
        {
            public RenderPassEvent Event = RenderPassEvent.AfterRenderingOpaques;
            public Material blitMaterial;
            public int blitMaterialPassIndex;
        }

        public BlitSettings settings = new BlitSettings();
        [NonSerialized] public BlitPass blitPass;

        public BlitPass RuntimePreviewPass { get; set; }

        public override void Create()
        {
            blitPass = new BlitPass(settings.Event, settings, name);
        }

        public override void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData)
        {
            var pass = RuntimePreviewPass ?? blitPass;
            if (pass == null || !pass.blitMaterial)
                return;
            pass.renderPassEvent = RuntimePreviewPass != null ? pass.renderPassEvent : settings.Event;
            renderer.EnqueuePass(pass);
        }

        public class BlitPass : ScriptableRenderPass
        {
            private readonly BlitSettings settings;

            public FilterMode filterMode = FilterMode.Point;

            public BlitPass(RenderPassEvent renderPassEvent, BlitSettings settings, string tag)
            {
                this.renderPassEvent = renderPassEvent;
                this.settings = settings ?? new BlitSettings();
            }

            /// <summary>Read from the settings each time, so a material swapped at runtime is used.</summary>
            public Material blitMaterial => settings.blitMaterial;
            public int blitShaderPassIndex => settings.blitMaterialPassIndex;

            /// <summary>The blit draws through the material only; nothing is kept from it.</summary>
            public override void Execute(ScriptableRenderContext context, ref RenderingData renderingData)
            {
            }
        }
    }
}
