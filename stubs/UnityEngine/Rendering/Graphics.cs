// Stand-in for Unity's engine (UnityEngine): immediate drawing. There is no GPU: draws are dropped and
// settings kept.
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class Graphics
    {
        public static GraphicsTier activeTier { get; set; } = GraphicsTier.Tier1;

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, bool castShadows, bool receiveShadows) { }

        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex,
            MaterialPropertyBlock properties, bool castShadows, bool receiveShadows, bool useLightProbes) { }
    }

    public static class GL
    {
        public static bool invertCulling { get; set; }
    }

    public static class ScreenCapture
    {
        /// <summary>No frame is rendered, so there is nothing to capture: no file is written (as with no graphics device).</summary>
        public static void CaptureScreenshot(string filename) =>
            Debug.LogWarning($"ScreenCapture: no frame is rendered here, so no screenshot is written to {filename}.");
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsTier { Tier1 = 0, Tier2 = 1, Tier3 = 2 }
}
