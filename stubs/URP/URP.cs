// Stand-in for Unity's Universal Render Pipeline package (UnityEngine.Rendering.Universal) and the render
// pipeline core (UnityEngine.Rendering): renderer data, renderer features that can be switched on and off,
// render passes and target handles. Nothing is rendered; the values set on them are kept.
using System.Collections.Generic;

namespace UnityEngine.Rendering
{
    /// <summary>A render target by name (the render pipeline core's handle); nothing is allocated.</summary>
    public class RTHandle
    {
        public RTHandle(string name) { this.name = name; nameID = new RenderTargetIdentifier(Shader.PropertyToID(name)); }
        public string name { get; }
        public RenderTargetIdentifier nameID { get; }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum RenderPassEvent
    {
        BeforeRendering = 0, BeforeRenderingShadows = 50, AfterRenderingShadows = 100, BeforeRenderingPrePasses = 150,
        AfterRenderingPrePasses = 200, BeforeRenderingGbuffer = 210, AfterRenderingGbuffer = 220, BeforeRenderingDeferredLights = 230,
        AfterRenderingDeferredLights = 240, BeforeRenderingOpaques = 250, AfterRenderingOpaques = 300, BeforeRenderingSkybox = 350,
        AfterRenderingSkybox = 400, BeforeRenderingTransparents = 450, AfterRenderingTransparents = 500, BeforeRenderingPostProcessing = 550,
        AfterRenderingPostProcessing = 600, AfterRendering = 1000
    }

    public abstract class ScriptableRendererFeature : ScriptableObject
    {
        [SerializeField] private bool m_Active = true;
        public bool isActive => m_Active;
        public void SetActive(bool active) => m_Active = active;
        public abstract void Create();
        public abstract void AddRenderPasses(ScriptableRenderer renderer, ref RenderingData renderingData);
    }

    public abstract class ScriptableRendererData : ScriptableObject { }

    public class UniversalRendererData : ScriptableRendererData { }

    public enum LightRenderingMode { Disabled = 0, PerVertex = 2, PerPixel = 1 }

    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public float renderScale { get; set; } = 1f;
        public int msaaSampleCount { get; set; } = 1;
        public bool supportsHDR { get; set; } = true;
        public float shadowDistance { get; set; } = 50f;
        public int shadowCascadeCount { get; set; } = 1;
        public LightRenderingMode mainLightRenderingMode { get; set; } = LightRenderingMode.PerPixel;
        public LightRenderingMode additionalLightsRenderingMode { get; set; } = LightRenderingMode.PerPixel;
        public int mainLightShadowmapResolution { get; set; } = 2048;
        public int maxAdditionalLightsCount { get; set; } = 4;
        public bool supportsMainLightShadows { get; set; } = true;
        public bool supportsAdditionalLightShadows { get; set; } = true;
        public bool supportsSoftShadows { get; set; } = true;
    }

    public struct CameraData
    {
        public Camera camera;
        public ScriptableRenderer renderer;
        public RenderTextureDescriptor cameraTargetDescriptor;
        /// <summary>Nothing is drawn into a flipped target here: the camera renders to the screen.</summary>
        public bool IsCameraProjectionMatrixFlipped() => false;
    }

    public struct RenderingData
    {
        public CameraData cameraData;
    }

    /// <summary>Holds the passes that features enqueue; nothing executes them here.</summary>
    public abstract class ScriptableRenderer
    {
        private readonly List<ScriptableRenderPass> queue = new List<ScriptableRenderPass>();
        public RTHandle cameraColorTargetHandle { get; set; } = new RTHandle("_CameraColorAttachmentA");
        public void EnqueuePass(ScriptableRenderPass pass) => queue.Add(pass);
    }

    public abstract class ScriptableRenderPass
    {
        public RenderPassEvent renderPassEvent { get; set; }
        public abstract void Execute(ScriptableRenderContext context, ref RenderingData renderingData);
        public virtual void FrameCleanup(CommandBuffer cmd) { }
    }
}
