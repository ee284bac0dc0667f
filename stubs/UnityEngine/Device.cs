// Stand-in for Unity's engine (UnityEngine): the player's screen, quality settings, system
// information, legacy input, clipboard, gizmos, IMGUI and Resources. The program runs headless: the
// screen keeps the resolution asked of it, the graphics device is Unity's "Null Device", no input
// device is attached, drawing calls draw nothing, and Resources holds only the assets that code adds.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    /// <summary>
    /// Stands in for Unity's device-facing classes in a headless player. Screen and QualitySettings
    /// only store what is set on them. SystemInfo reports a null graphics device and reads
    /// processor data from the system. Resources.Load looks assets up in ResourcesCatalog by exact
    /// path and type.
    /// </summary>
    public enum FullScreenMode { ExclusiveFullScreen = 0, FullScreenWindow = 1, MaximizedWindow = 2, Windowed = 3 }
    public enum ScreenOrientation { Portrait = 1, PortraitUpsideDown = 2, LandscapeLeft = 3, LandscapeRight = 4, AutoRotation = 5, Landscape = 3 }
    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
    public enum CursorLockMode { None = 0, Locked = 1, Confined = 2 }
    public enum CursorMode { Auto = 0, ForceSoftware = 1 }

    public struct RefreshRate
    {
        public uint numerator, denominator;
        public double value => denominator == 0 ? 0 : (double)numerator / denominator;
    }

    public struct Resolution
    {
        public int width { get; set; }
        public int height { get; set; }
        public RefreshRate refreshRateRatio { get; set; }
        public override string ToString() => $"{width} x {height} @ {refreshRateRatio.value}Hz";
    }

    public static class Screen
    {
        private static int s_Width = 1920, s_Height = 1080;
        private static RefreshRate s_RefreshRate = new RefreshRate { numerator = 60, denominator = 1 };
        public static int width => s_Width;
        public static int height => s_Height;
        /// <summary>
        /// Fixed at 96 here, where Unity reports the display's real density, or 0 when it is
        /// unknown.
        /// </summary>
        public static float dpi => 96f;
        public static Rect safeArea => new Rect(0, 0, s_Width, s_Height);
        public static FullScreenMode fullScreenMode { get; set; } = FullScreenMode.FullScreenWindow;
        public static ScreenOrientation orientation { get; set; } = ScreenOrientation.LandscapeLeft;
        public static Resolution currentResolution => new Resolution { width = s_Width, height = s_Height, refreshRateRatio = s_RefreshRate };
        public static void SetResolution(int width, int height, FullScreenMode mode) { s_Width = width; s_Height = height; fullScreenMode = mode; }
        public static void SetResolution(int width, int height, FullScreenMode mode, RefreshRate preferredRefreshRate) { SetResolution(width, height, mode); s_RefreshRate = preferredRefreshRate; }
        public static void SetResolution(int width, int height, bool fullscreen) => SetResolution(width, height, fullscreen ? FullScreenMode.FullScreenWindow : FullScreenMode.Windowed);
    }

    public static class QualitySettings
    {
        private static int s_Level = 2;
        public static string[] names { get; } = { "Low", "Medium", "High" };
        public static int GetQualityLevel() => s_Level;
        public static void SetQualityLevel(int index) => SetQualityLevel(index, true);
        /// <summary>
        /// applyExpensiveChanges is ignored here; in Unity it decides whether costly changes such
        /// as anti-aliasing are applied at once.
        /// </summary>
        public static void SetQualityLevel(int index, bool applyExpensiveChanges) { s_Level = Math.Clamp(index, 0, names.Length - 1); }
        public static int vSyncCount { get; set; } = 1;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
        public static ColorSpace activeColorSpace => ColorSpace.Linear;
    }

    public static class SystemInfo
    {
        public static string graphicsDeviceName => "Null Device";
        public static string graphicsDeviceVendor => "Unity Technologies";
        public static Rendering.GraphicsDeviceType graphicsDeviceType => Rendering.GraphicsDeviceType.Null;
        public static int graphicsMemorySize => 0;
        public static int graphicsShaderLevel => 0;
        public static int processorCount => Environment.ProcessorCount;
        public static int processorFrequency => s_ProcessorMHz.Value;
        public static int systemMemorySize => (int)(GC.GetGCMemoryInfo().TotalAvailableMemoryBytes / (1024 * 1024));

        private static readonly Lazy<int> s_ProcessorMHz = new Lazy<int>(ReadProcessorMHz);

        // The processor's top clock in MHz where the system tells it (Linux); 0, Unity's "unknown", elsewhere.
        private static int ReadProcessorMHz()
        {
            try
            {
                const string maxKHz = "/sys/devices/system/cpu/cpu0/cpufreq/cpuinfo_max_freq";
                if (File.Exists(maxKHz)) return int.Parse(File.ReadAllText(maxKHz).Trim(), CultureInfo.InvariantCulture) / 1000;
                if (!File.Exists("/proc/cpuinfo")) return 0;
                string line = File.ReadLines("/proc/cpuinfo").FirstOrDefault(l => l.StartsWith("cpu MHz"));
                return line == null ? 0 : (int)double.Parse(line.Substring(line.IndexOf(':') + 1), CultureInfo.InvariantCulture);
            }
            catch (Exception e) when (e is IOException || e is UnauthorizedAccessException || e is FormatException) { return 0; }
        }
    }

    // The cursor keeps the image set on it; nothing is shown.
    public static class Cursor
    {
        public static bool visible { get; set; } = true;
        public static CursorLockMode lockState { get; set; }
        internal static Texture2D s_Texture;
        internal static Vector2 s_Hotspot;
        /// <summary>
        /// cursorMode is ignored here; in Unity it chooses between a hardware cursor and a software
        /// one.
        /// </summary>
        public static void SetCursor(Texture2D texture, Vector2 hotspot, CursorMode cursorMode) { s_Texture = texture; s_Hotspot = hotspot; }
    }

    public enum TouchPhase { Began = 0, Moved = 1, Stationary = 2, Ended = 3, Canceled = 4 }
    public struct Touch
    {
        public Vector2 position { get; set; }
        public TouchPhase phase { get; set; }
    }

    // Legacy input: no device is attached to the headless player, so every axis rests and no button is down.
    public static class Input
    {
        private static readonly List<Touch> s_Touches = new List<Touch>();
        public static float GetAxis(string axisName) => 0f;
        public static bool GetMouseButtonDown(int button) => false;
        public static Vector3 mousePosition => Vector3.zero;
        public static int touchCount => s_Touches.Count;
        public static Touch GetTouch(int index) => s_Touches[index];
    }

    public static class GUIUtility
    {
        /// <summary>
        /// Kept only in memory here, whereas Unity reads and writes the system clipboard.
        /// </summary>
        public static string systemCopyBuffer { get; set; } = "";
    }

    public static class Gizmos
    {
        public static Color color { get; set; } = Color.white;
        public static Matrix4x4 matrix { get; set; } = Matrix4x4.identity;
        public static void DrawLine(Vector3 from, Vector3 to) { }
        public static void DrawWireCube(Vector3 center, Vector3 size) { }
        public static void DrawWireSphere(Vector3 center, float radius) { }
        public static void DrawSphere(Vector3 center, float radius) { }
    }

    public class GUIStyleState
    {
        public Color textColor { get; set; } = Color.black;
        public Texture2D background { get; set; }
    }
    public class GUIStyle
    {
        public GUIStyle() { }
        public GUIStyle(GUIStyle other) { if (other != null) { fontSize = other.fontSize; richText = other.richText; normal.textColor = other.normal.textColor; normal.background = other.normal.background; } }
        public int fontSize { get; set; }
        public bool richText { get; set; } = true;
        public GUIStyleState normal { get; set; } = new GUIStyleState();
    }
    public sealed class GUISkin
    {
        public GUIStyle label { get; set; } = new GUIStyle();
        public GUIStyle box { get; set; } = new GUIStyle();
    }
    public static class GUI
    {
        public static GUISkin skin { get; set; } = new GUISkin();
        public static void Label(Rect position, string text) { }
        public static void Label(Rect position, string text, GUIStyle style) { }
        public static void Box(Rect position, string text) { }
        public static void Box(Rect position, string text, GUIStyle style) { }
    }

    public static class ColorUtility
    {
        private static string Hex(float f) => ((byte)Mathf.Clamp(MathF.Round(f * 255f), 0f, 255f)).ToString("X2");
        public static string ToHtmlStringRGB(Color c) => Hex(c.r) + Hex(c.g) + Hex(c.b);
        public static string ToHtmlStringRGBA(Color c) => Hex(c.r) + Hex(c.g) + Hex(c.b) + Hex(c.a);
    }

    /// <summary>Not a Unity type: the stand-in's table of the assets in Resources folders, by path, empty until code
    /// fills it (the game's content is not here, the tests fill it).</summary>
    public static class ResourcesCatalog
    {
        internal static readonly Dictionary<string, Object> assets = new Dictionary<string, Object>();

        public static void Add(string path, Object asset) => assets[path] = asset;
    }

    // Loading finds the asset that code added under the path (ResourcesCatalog), else null; FindObjectsOfTypeAll sees every live object.
    public static class Resources
    {
        public static Object Load(string path) => Load(path, typeof(Object));
        public static Object Load(string path, Type systemTypeInstance) =>
            path != null && ResourcesCatalog.assets.TryGetValue(path, out var asset) && systemTypeInstance.IsInstanceOfType(asset) ? asset : null;
        public static T Load<T>(string path) where T : Object => Load(path, typeof(T)) as T;
        public static T[] FindObjectsOfTypeAll<T>() where T : Object => Object.Live(typeof(T), true).Cast<T>().ToArray();
        public static Object[] FindObjectsOfTypeAll(Type type) => Object.Live(type, true).ToArray();
        /// <summary>
        /// Complete before it is returned and unloads nothing, whereas Unity unloads unused assets
        /// over later frames.
        /// </summary>
        public static AsyncOperation UnloadUnusedAssets() { var op = new AsyncOperation(); op.Complete(); return op; }
    }

    public interface ISerializationCallbackReceiver
    {
        void OnBeforeSerialize();
        void OnAfterDeserialize();
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLES3 = 11, Metal = 16, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }
}
