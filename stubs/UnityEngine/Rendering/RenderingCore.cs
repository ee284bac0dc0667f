// Stand-in for Unity's engine (UnityEngine.Rendering and RenderSettings): the render pipeline's core types.
// Nothing is rendered: volumes, sorting groups, command buffers and the scene's lighting settings keep
// what is set on them, and recorded commands are dropped when executed.
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum FogMode { Linear = 1, Exponential = 2, ExponentialSquared = 3 }

    public static class RenderSettings
    {
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = Color.gray;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; }
        public static Color ambientSkyColor { get; set; }
        public static Color ambientEquatorColor { get; set; }
        public static Color ambientGroundColor { get; set; }
        public static float ambientIntensity { get; set; } = 1f;
        public static Color subtractiveShadowColor { get; set; }
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static DefaultReflectionMode defaultReflectionMode { get; set; }
        public static int defaultReflectionResolution { get; set; } = 128;
        public static float reflectionIntensity { get; set; } = 1f;
        public static int reflectionBounces { get; set; } = 1;
    }
}

namespace UnityEngine
{
    public sealed class LightmapData
    {
        public Texture2D lightmapColor { get; set; }
        public Texture2D lightmapDir { get; set; }
        public Texture2D shadowMask { get; set; }
    }

    public static class LightmapSettings
    {
        private static LightmapData[] maps = new LightmapData[0];

        /// <summary>The scene's lightmaps; none until some are set (null sets none).</summary>
        public static LightmapData[] lightmaps { get => maps; set => maps = value ?? new LightmapData[0]; }
    }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1, TwoSided = 2, ShadowsOnly = 3 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum DefaultReflectionMode { Skybox = 0, Custom = 1 }

    public class SortingGroup : Behaviour
    {
        public int sortingOrder { get; set; }
        /// <summary>
        /// As on Renderer, the ID and the name are kept apart here, while Unity keeps them naming
        /// the same layer.
        /// </summary>
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public bool sortAtRoot { get; set; }
    }

    public abstract class RenderPipelineAsset : ScriptableObject { }

    public static class GraphicsSettings
    {
        /// <summary>The pipeline asset of the project's settings: none is shipped with the code.</summary>
        public static RenderPipelineAsset currentRenderPipeline => null;
    }

    public class VolumeProfile : ScriptableObject { }

    public class Volume : Behaviour
    {
        public bool isGlobal { get; set; } = true;
        public float weight { get; set; } = 1f;
        public float priority { get; set; }
        public VolumeProfile profile { get; set; }
    }

    public struct RenderTargetIdentifier
    {
        private readonly Texture texture;
        private readonly int nameID;

        public RenderTargetIdentifier(Texture texture) { this.texture = texture; nameID = 0; }
        public RenderTargetIdentifier(int nameID) { texture = null; this.nameID = nameID; }

        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
        public static implicit operator RenderTargetIdentifier(int nameID) => new RenderTargetIdentifier(nameID);
    }

    /// <summary>A list of rendering commands: with no GPU to run them on, none is kept.</summary>
    public class CommandBuffer
    {
        public string name { get; set; } = "";

        public void Clear() { }
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) { }
        public void SetRenderTarget(RenderTargetIdentifier rt) { }
        public void SetViewport(Rect pixelRect) { }
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex, int shaderPass) { }
    }

    public static class CommandBufferPool
    {
        private static readonly Stack<CommandBuffer> pool = new Stack<CommandBuffer>();

        public static CommandBuffer Get(string name)
        {
            CommandBuffer buffer = pool.Count > 0 ? pool.Pop() : new CommandBuffer();
            buffer.name = name;
            return buffer;
        }

        public static void Release(CommandBuffer buffer)
        {
            buffer.Clear();
            pool.Push(buffer);
        }
    }

    public struct ScriptableRenderContext
    {
        /// <summary>There is no GPU to run the commands on: they are dropped.</summary>
        public void ExecuteCommandBuffer(CommandBuffer commandBuffer) { }
        /// <summary>
        /// Unity's Submit runs the commands scheduled on the context; here none are scheduled, so
        /// it does nothing.
        /// </summary>
        public void Submit() { }
    }
}
