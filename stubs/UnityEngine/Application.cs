// Stand-in for Unity's engine (UnityEngine): Application. persistentDataPath is the folder that the
// environment variable GAME_DATA_PATH names, else a folder under the user's local data (or temp).
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices;

namespace UnityEngine
{
    /// <summary>
    /// Most of Application is fixed here: it always reads as playing and focused, and
    /// runInBackground and targetFrameRate are only stored, unlike Unity, where they change
    /// background running and frame pacing.
    /// </summary>
    public enum RuntimePlatform
    {
        OSXEditor = 0, OSXPlayer = 1, WindowsPlayer = 2, WindowsEditor = 7, IPhonePlayer = 8, Android = 11,
        LinuxPlayer = 13, LinuxEditor = 16, WebGLPlayer = 17, PS4 = 25, XboxOne = 27, tvOS = 31, Switch = 32, GameCoreXboxSeries = 36, GameCoreXboxOne = 37, PS5 = 38
    }

    public enum SystemLanguage
    {
        Afrikaans, Arabic, Basque, Belarusian, Bulgarian, Catalan, Chinese, Czech, Danish, Dutch, English, Estonian, Faroese, Finnish, French, German, Greek, Hebrew,
        Hungarian = 18, Icelandic, Indonesian, Italian, Japanese, Korean, Latvian, Lithuanian, Norwegian, Polish, Portuguese, Romanian, Russian, SerboCroatian, Slovak, Slovenian,
        Spanish, Swedish, Thai, Turkish, Ukrainian, Vietnamese, ChineseSimplified, ChineseTraditional, Unknown
    }


    public static class Application
    {
        public static event Action quitting;

        public static RuntimePlatform platform =>
            RuntimeInformation.IsOSPlatform(OSPlatform.Windows) ? RuntimePlatform.WindowsPlayer :
            RuntimeInformation.IsOSPlatform(OSPlatform.OSX) ? RuntimePlatform.OSXPlayer : RuntimePlatform.LinuxPlayer;
        public static bool isPlaying => true;
        public static bool isEditor => false;
        public static bool isMobilePlatform => false;
        public static bool isFocused => true;
        public static string version { get; set; } = "1.0";
        public static string unityVersion => "6000.0.0f1";
        public static string buildGUID => "";
        private const string companyName = "DefaultCompany";
        private const string productName = "Game";
        public static bool runInBackground { get; set; }
        public static int targetFrameRate { get; set; } = -1;
        public static SystemLanguage systemLanguage =>
            Enum.TryParse(CultureInfo.CurrentUICulture.EnglishName.Split(' ')[0], out SystemLanguage l) ? l : SystemLanguage.English;

        public static string persistentDataPath
        {
            get
            {
                var path = Environment.GetEnvironmentVariable("GAME_DATA_PATH");
                if (string.IsNullOrEmpty(path))
                {
                    var root = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
                    if (string.IsNullOrEmpty(root)) root = Path.GetTempPath();
                    path = Path.Combine(root, companyName, productName);
                }
                Directory.CreateDirectory(path);
                return path;
            }
        }
        public static string dataPath => Path.GetFullPath(AppContext.BaseDirectory).TrimEnd(Path.DirectorySeparatorChar);

        public static void Quit() => Quit(0);
        public static void Quit(int exitCode)
        {
            EngineLoop.ExitCode = exitCode;
            EngineLoop.QuitRequested = true;
        }

        /// <summary>
        /// The empty body opens nothing, unlike Unity, which hands the URL to the system.
        /// </summary>
        public static void OpenURL(string url) { }

        internal static void RaiseQuitting() => quitting?.Invoke();
    }
}
