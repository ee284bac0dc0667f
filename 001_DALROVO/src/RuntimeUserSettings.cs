/*
 * Keeps the player's display, language and audio settings as an immutable snapshot in one static
 * field. The snapshot is read lazily from ES3Compat global keys and applied to Unity's Screen,
 * QualitySettings and Application, to the localization systems and to MMSoundManager. Every public
 * entry point except FormatResolution and GetPlatformFrameRate calls EnsureLoaded first, so the
 * first access parses the stored strings, each with its own fallback, and a load exception yields
 * a default snapshot. Each Set method replaces the snapshot with a copy holding one changed value
 * and reapplies the affected subsystem at once; nothing in this class writes settings back to
 * storage. Failures are logged as warnings at most once per category until static state is reset.
 */
using System;
using System.Collections.Generic;
using MoreMountains.Tools;
using PixelCrushers.DialogueSystem;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// Immutable value with no setters. A default instance has a null volume map and a null
    /// language code, and reports 1 for every track volume.
    /// </summary>
    public readonly struct UserSettingsSnapshot
    {
        /// <summary>
        /// Stored by reference as passed in. Every caller in this file passes a freshly built
        /// dictionary, so no two snapshots share a map.
        /// </summary>
        private readonly IReadOnlyDictionary<MMSoundManager.MMSoundManagerTracks, float> audioVolumes;

        public UserSettingsSnapshot(
            string languageCode,
            Resolution resolution,
            int frameRate,
            FullScreenMode fullScreenMode,
            ToggleState vSync,
            QualityLevel quality,
            IReadOnlyDictionary<MMSoundManager.MMSoundManagerTracks, float> audioVolumes)
        {
            LanguageCode = languageCode;
            Resolution = resolution;
            FrameRate = frameRate;
            FullScreenMode = fullScreenMode;
            VSync = vSync;
            Quality = quality;
            this.audioVolumes = audioVolumes;
        }

        public string LanguageCode { get; }
        public Resolution Resolution { get; }
        public int FrameRate { get; }
        public FullScreenMode FullScreenMode { get; }
        public ToggleState VSync { get; }
        public QualityLevel Quality { get; }

        public float GetAudioVolume(MMSoundManager.MMSoundManagerTracks track)
        {
            // A missing map or a missing track both give full volume 1, so a partial dictionary is
            // valid input.
            return audioVolumes != null && audioVolumes.TryGetValue(track, out float volume) ? volume : 1f;
        }
    }

    public static class RuntimeUserSettings
    {
        /// <summary>
        /// Used both to format and to split, so stored text looks like "1920 x 1080"; text without
        /// the spaces around the x fails to parse.
        /// </summary>
        private const string ResolutionSeparator = " x ";

        /// <summary>
        /// Meaningful only once loaded is true; before that it is the default struct.
        /// </summary>
        private static UserSettingsSnapshot current;
        private static bool loaded;
        /// <summary>
        /// Each of these flags holds back repeat warnings for one category through LogOnce.
        /// </summary>
        private static bool loadFailureLogged;
        private static bool displayFailureLogged;
        private static bool localizationFailureLogged;
        private static bool audioFailureLogged;

        public static UserSettingsSnapshot Current
        {
            get
            {
                EnsureLoaded();
                return current;
            }
        }

        /// <summary>
        /// Runs at Unity's earliest runtime-initialization stage, before ApplyBeforeSplashScreen.
        /// Each play session therefore starts unloaded, with warnings re-enabled, even if static
        /// fields kept their values from an earlier session.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticState()
        {
            current = default;
            loaded = false;
            loadFailureLogged = false;
            displayFailureLogged = false;
            localizationFailureLogged = false;
            audioFailureLogged = false;
        }

        /// <summary>
        /// Loads the settings and applies resolution, mode, quality, VSync and frame rate before
        /// the splash screen. Localization and audio are not applied here;
        /// ApplyLocalizationWhenReady and ApplyAudioTo do that.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSplashScreen)]
        private static void ApplyBeforeSplashScreen()
        {
            EnsureLoaded();
            ApplyEarlyDisplay();
        }

        public static void EnsureLoaded()
        {
            if (loaded)
                return;

            // After the first load this is a no-op, so changes made by the Set methods survive
            // later EnsureLoaded calls.
            ReloadSnapshot();
        }

        /// <summary>
        /// Rereads storage unconditionally, discarding any in-memory changes. It marks the snapshot
        /// loaded even when loading failed.
        /// </summary>
        public static void ReloadSnapshot()
        {
            try
            {
                current = LoadSnapshot();
            }
            catch (Exception e)
            {
                LogOnce(ref loadFailureLogged, "[RuntimeUserSettings] Failed to load settings snapshot: " + e.Message);
                // The fallback also ignores stored audio volumes, because CreateDefaultSnapshot
                // builds them with useSavedValues false.
                current = CreateDefaultSnapshot();
            }

            loaded = true;
        }

        /// <summary>
        /// Each key is read as a string, with the formatted device default passed as LoadGlobal's
        /// default. Each parse then falls back to that same device default; for example, a
        /// Resolution text of "abc" gives the current screen resolution.
        /// </summary>
        public static UserSettingsSnapshot LoadSnapshot()
        {
            var resolution = GetDefaultResolution();
            var frameRate = GetDefaultInitialFrameRate();
            var quality = GetDefaultQuality();

            string languageText = ES3Compat.LoadGlobal("Language", GetDefaultLanguageCode());
            string resolutionText = ES3Compat.LoadGlobal("Resolution", FormatResolution(resolution));
            string frameRateText = ES3Compat.LoadGlobal("FrameRate", frameRate.ToString());
            string fullScreenModeText = ES3Compat.LoadGlobal("FullScreenMode", FullScreenMode.FullScreenWindow.ToString());
            string vSyncText = ES3Compat.LoadGlobal("VSync", ToggleState.Off.ToString());
            string qualityText = ES3Compat.LoadGlobal("Quality", quality.ToString());

            // Blank language text falls back to the system-language code. Full-screen mode and
            // VSync fall back to FullScreenWindow and Off, not to device values.
            return new UserSettingsSnapshot(
                string.IsNullOrWhiteSpace(languageText) ? GetDefaultLanguageCode() : languageText,
                ParseResolution(resolutionText, resolution),
                ParseFrameRate(frameRateText, frameRate),
                ParseFullScreenMode(fullScreenModeText),
                ParseToggleState(vSyncText),
                ParseQualityLevel(qualityText, quality),
                LoadAudioVolumes());
        }

        public static void ApplyEarlyDisplay()
        {
            EnsureLoaded();

            try
            {
                // Quality is set before VSync and frame rate, so the snapshot's VSync and frame
                // rate are the last values written.
                ApplyResolutionAndMode(current);
                QualityUtilities.SetQuality((int)current.Quality);
                ApplyVSyncAndFrameRate(current);
            }
            catch (Exception e)
            {
                // An exception in any step skips the remaining steps of this call.
                LogOnce(ref displayFailureLogged, "[RuntimeUserSettings] Failed to apply display settings: " + e.Message);
            }
        }

        /// <summary>
        /// Only resolution and full-screen mode are reapplied; quality, VSync and the frame cap are
        /// left as they are.
        /// </summary>
        public static void ReapplyDisplayMode()
        {
            EnsureLoaded();

            try
            {
                ApplyResolutionAndMode(current);
            }
            catch (Exception e)
            {
                LogOnce(ref displayFailureLogged, "[RuntimeUserSettings] Failed to reapply display mode: " + e.Message);
            }
        }

        public static string GetLanguageCodeForLoadingText()
        {
            EnsureLoaded();
            return current.LanguageCode;
        }

        /// <summary>
        /// The three systems are set in order. If one throws, the later ones are skipped and one
        /// warning is logged.
        /// </summary>
        public static void ApplyLocalizationWhenReady()
        {
            EnsureLoaded();

            try
            {
                Localization.Language = current.LanguageCode;
                DialogueManager.SetLanguage(current.LanguageCode);
                LocalizedUIFontManager.ApplyLanguage(current.LanguageCode);
            }
            catch (Exception e)
            {
                LogOnce(ref localizationFailureLogged, "[RuntimeUserSettings] Failed to apply localization settings: " + e.Message);
            }
        }

        public static void ApplyAudioTo(MMSoundManager manager)
        {
            EnsureLoaded();

            // Unity's bool check also rejects a destroyed manager, so a stale reference is ignored
            // without a warning.
            if (!manager)
                return;

            try
            {
                // Iterates every enum value, so tracks missing from the snapshot are still set, to
                // 1.
                var tracks = (MMSoundManager.MMSoundManagerTracks[])Enum.GetValues(typeof(MMSoundManager.MMSoundManagerTracks));
                for (int i = 0; i < tracks.Length; i++)
                {
                    var track = tracks[i];
                    manager.SetTrackVolume(track, current.GetAudioVolume(track));
                }
            }
            catch (Exception e)
            {
                LogOnce(ref audioFailureLogged, "[RuntimeUserSettings] Failed to apply audio settings: " + e.Message);
            }
        }

        /// <summary>
        /// Exclusive and maximized modes are stored as FullScreenWindow, so the snapshot never
        /// holds them. The change is applied at once but is not saved.
        /// </summary>
        public static void SetFullscreenMode(FullScreenMode mode)
        {
            EnsureLoaded();
            current = new UserSettingsSnapshot(
                current.LanguageCode,
                current.Resolution,
                current.FrameRate,
                NormalizeFullScreenMode(mode),
                current.VSync,
                current.Quality,
                CopyAudioVolumes(current));
            ApplyResolutionAndMode(current);
        }

        /// <summary>
        /// The resolution is not validated here. A non-positive width or height is stored, but
        /// ApplyResolutionAndMode then skips the screen call.
        /// </summary>
        public static void SetResolution(Resolution resolution)
        {
            EnsureLoaded();
            current = new UserSettingsSnapshot(
                current.LanguageCode,
                resolution,
                current.FrameRate,
                current.FullScreenMode,
                current.VSync,
                current.Quality,
                CopyAudioVolumes(current));
            ApplyResolutionAndMode(current);
        }

        public static void SetFrameRate(int frameRate)
        {
            EnsureLoaded();
            current = new UserSettingsSnapshot(
                current.LanguageCode,
                current.Resolution,
                frameRate,
                current.FullScreenMode,
                current.VSync,
                current.Quality,
                CopyAudioVolumes(current));
            // Resolution is reapplied because, with VSync off, the refresh rate passed to
            // Screen.SetResolution comes from FrameRate.
            ApplyResolutionAndMode(current);
            ApplyVSyncAndFrameRate(current);
        }

        public static void SetVSync(ToggleState state)
        {
            EnsureLoaded();
            current = new UserSettingsSnapshot(
                current.LanguageCode,
                current.Resolution,
                current.FrameRate,
                current.FullScreenMode,
                state,
                current.Quality,
                CopyAudioVolumes(current));
            // Applies only the VSync count and the target frame rate.
            ApplyVSyncAndFrameRate(current);
        }

        public static void SetQuality(QualityLevel quality)
        {
            EnsureLoaded();
            current = new UserSettingsSnapshot(
                current.LanguageCode,
                current.Resolution,
                current.FrameRate,
                current.FullScreenMode,
                current.VSync,
                quality,
                CopyAudioVolumes(current));
            // VSync and frame rate are reapplied after the quality change, so the snapshot's
            // values are the last ones written.
            QualityUtilities.SetQuality((int)quality);
            ApplyVSyncAndFrameRate(current);
        }

        public static void SetLanguage(string language)
        {
            EnsureLoaded();
            // A null or blank language falls back to the system-language code, so LanguageCode is
            // never blank after this call.
            current = new UserSettingsSnapshot(
                string.IsNullOrWhiteSpace(language) ? GetDefaultLanguageCode() : language,
                current.Resolution,
                current.FrameRate,
                current.FullScreenMode,
                current.VSync,
                current.Quality,
                CopyAudioVolumes(current));
            ApplyLocalizationWhenReady();
        }

        public static void SetAudioVolume(MMSoundManager.MMSoundManagerTracks track, float normalizedValue)
        {
            EnsureLoaded();
            // The copy gives the new snapshot its own dictionary, so the previous snapshot's
            // volumes stay unchanged.
            var volumes = CopyAudioVolumes(current);
            // Out-of-range input is clamped; for example, 1.4 becomes 1 and -0.2 becomes 0.
            volumes[track] = Mathf.Clamp01(normalizedValue);
            current = new UserSettingsSnapshot(
                current.LanguageCode,
                current.Resolution,
                current.FrameRate,
                current.FullScreenMode,
                current.VSync,
                current.Quality,
                volumes);

            try
            {
                // Only the changed track is pushed to the live manager. If no manager exists yet,
                // the value waits in the snapshot for ApplyAudioTo.
                MMSoundManager manager = MMSoundManager.Instance;
                if (manager)
                    manager.SetTrackVolume(track, volumes[track]);
            }
            catch (Exception e)
            {
                LogOnce(ref audioFailureLogged, $"[RuntimeUserSettings] Failed to apply audio setting '{track}': {e.Message}");
            }
        }

        public static string FormatResolution(Resolution resolution)
        {
            // For example, a 2560 by 1440 resolution becomes "2560 x 1440", the form
            // ParseResolution accepts.
            return $"{resolution.width}{ResolutionSeparator}{resolution.height}";
        }

        public static int GetPlatformFrameRate(int frameRate)
        {
            // Returns frameRate unchanged, because NormalizeFrameRateForPlatform passes its
            // argument straight through.
            return NormalizeFrameRateForPlatform(frameRate);
        }

        private static UserSettingsSnapshot CreateDefaultSnapshot()
        {
            var resolution = GetDefaultResolution();
            return new UserSettingsSnapshot(
                GetDefaultLanguageCode(),
                resolution,
                GetDefaultInitialFrameRate(),
                FullScreenMode.FullScreenWindow,
                ToggleState.Off,
                GetDefaultQuality(),
                LoadAudioVolumes(useSavedValues: false));
        }

        /// <summary>
        /// Reads each track's volume from a key named after its enum value, with a default of 1,
        /// and clamps it to 0..1. With useSavedValues false, every track is simply 1.
        /// </summary>
        private static Dictionary<MMSoundManager.MMSoundManagerTracks, float> LoadAudioVolumes(bool useSavedValues = true)
        {
            var volumes = new Dictionary<MMSoundManager.MMSoundManagerTracks, float>();
            var tracks = (MMSoundManager.MMSoundManagerTracks[])Enum.GetValues(typeof(MMSoundManager.MMSoundManagerTracks));
            for (int i = 0; i < tracks.Length; i++)
            {
                var track = tracks[i];
                volumes[track] = useSavedValues ? Mathf.Clamp01(ES3Compat.LoadGlobal(track.ToString(), 1f)) : 1f;
            }

            return volumes;
        }

        /// <summary>
        /// Produces an entry for every track and fills missing ones with 1, so the result is
        /// complete even when copied from a default snapshot.
        /// </summary>
        private static Dictionary<MMSoundManager.MMSoundManagerTracks, float> CopyAudioVolumes(UserSettingsSnapshot snapshot)
        {
            var volumes = new Dictionary<MMSoundManager.MMSoundManagerTracks, float>();
            var tracks = (MMSoundManager.MMSoundManagerTracks[])Enum.GetValues(typeof(MMSoundManager.MMSoundManagerTracks));
            for (int i = 0; i < tracks.Length; i++)
            {
                var track = tracks[i];
                volumes[track] = snapshot.GetAudioVolume(track);
            }

            return volumes;
        }

        /// <summary>
        /// Trace: "1920 x 1080" splits into "1920" and "1080", both positive, giving 1920 by 1080.
        /// "1920x1080" yields one part and "0 x 720" has a zero width, so both return fallback.
        /// </summary>
        private static Resolution ParseResolution(string value, Resolution fallback)
        {
            if (string.IsNullOrWhiteSpace(value))
                return fallback;

            string[] parts = value.Split(new[] { ResolutionSeparator }, StringSplitOptions.None);
            if (parts.Length != 2)
                return fallback;

            if (!int.TryParse(parts[0], out int width) || !int.TryParse(parts[1], out int height))
                return fallback;

            if (width <= 0 || height <= 0)
                return fallback;

            // The fallback is a copy, so writing only width and height keeps its other fields,
            // such as the refresh rate, from the device default.
            fallback.width = width;
            fallback.height = height;
            return fallback;
        }

        private static int ParseFrameRate(string value, int fallback)
        {
            // The literal infinity sign maps to -1. ApplyResolutionAndMode treats -1 as "use the
            // display's refresh rate", and it is passed on to Application.targetFrameRate. Any
            // other non-integer text returns fallback.
            if (value == "∞")
                return -1;

            return int.TryParse(value, out int frameRate) ? frameRate : fallback;
        }

        private static FullScreenMode ParseFullScreenMode(string value)
        {
            // Unparseable text gives FullScreenWindow. Parsed values still pass through
            // NormalizeFullScreenMode.
            return Enum.TryParse(value, out FullScreenMode mode)
                ? NormalizeFullScreenMode(mode)
                : FullScreenMode.FullScreenWindow;
        }

        private static FullScreenMode NormalizeFullScreenMode(FullScreenMode mode)
        {
            switch (mode)
            {
                case FullScreenMode.ExclusiveFullScreen:
                case FullScreenMode.MaximizedWindow:
                    return FullScreenMode.FullScreenWindow;
                default:
                    return mode;
            }
        }

        private static ToggleState ParseToggleState(string value)
        {
            // Only the exact text of ToggleState.On enables VSync; null, blank or any other text
            // gives Off.
            return value == ToggleState.On.ToString() ? ToggleState.On : ToggleState.Off;
        }

        private static QualityLevel ParseQualityLevel(string value, QualityLevel fallback)
        {
            // On a parse failure this returns fallback, which LoadSnapshot sets to Unity's current
            // quality level clamped to the enum range.
            return Enum.TryParse(value, out QualityLevel quality) ? quality : fallback;
        }

        private static Resolution GetDefaultResolution()
        {
            // Screen.currentResolution can report zero sizes. In that case the window size is
            // used, and failing that 1920 by 1080.
            var resolution = Screen.currentResolution;
            if (resolution.width > 0 && resolution.height > 0)
                return resolution;

            resolution.width = Screen.width > 0 ? Screen.width : 1920;
            resolution.height = Screen.height > 0 ? Screen.height : 1080;
            return resolution;
        }

        private static int GetDefaultFrameRate()
        {
            // Rounds the display refresh rate; for example, 59.94 Hz gives 60 and 143.9 gives 144.
            // A zero result becomes 60.
            int frameRate = Mathf.RoundToInt((float)Screen.currentResolution.refreshRateRatio.value);
            return frameRate > 0 ? frameRate : 60;
        }

        private static int GetDefaultInitialFrameRate()
        {
            return GetDefaultFrameRate();
        }

        private static int NormalizeFrameRateForPlatform(int frameRate)
        {
            return frameRate;
        }

        private static QualityLevel GetDefaultQuality()
        {
            // Clamps Unity's active quality index to 0 through the count of QualityLevel values
            // minus one. For example, index 5 with three enum values gives 2.
            return (QualityLevel)Mathf.Clamp(QualitySettings.GetQualityLevel(), 0, Enum.GetValues(typeof(QualityLevel)).Length - 1);
        }

        private static string GetDefaultLanguageCode()
        {
            // Generic and simplified Chinese both map to zh-CN. Every language not listed gets
            // en-US.
            switch (Application.systemLanguage)
            {
                case SystemLanguage.Chinese:
                case SystemLanguage.ChineseSimplified:
                    return "zh-CN";
                case SystemLanguage.ChineseTraditional:
                    return "zh-TW";
                case SystemLanguage.Japanese:
                    return "ja-JP";
                case SystemLanguage.Korean:
                    return "ko-KR";
                default:
                    return "en-US";
            }
        }

        private static void ApplyResolutionAndMode(UserSettingsSnapshot snapshot)
        {
            // Skips any snapshot whose resolution has no positive sizes, such as the default
            // struct.
            if (snapshot.Resolution.width <= 0 || snapshot.Resolution.height <= 0)
                return;

            // With VSync on, or a frame rate of zero or below, the display's own refresh rate is
            // requested. Otherwise the frame rate becomes the refresh rate; for example, 120 gives
            // 120/1.
            var refreshRate = snapshot.VSync == ToggleState.On || snapshot.FrameRate <= 0
                ? Screen.currentResolution.refreshRateRatio
                : new RefreshRate { numerator = (uint)snapshot.FrameRate, denominator = 1 };

            Screen.SetResolution(
                snapshot.Resolution.width,
                snapshot.Resolution.height,
                snapshot.FullScreenMode,
                refreshRate);
        }

        private static void ApplyVSyncAndFrameRate(UserSettingsSnapshot snapshot)
        {
            // Writes the ToggleState's numeric value directly as vSyncCount. With VSync on, the
            // target frame rate is set to -1.
            QualitySettings.vSyncCount = (int)snapshot.VSync;
            Application.targetFrameRate = snapshot.VSync == ToggleState.On ? -1 : NormalizeFrameRateForPlatform(snapshot.FrameRate);
        }

        private static void LogOnce(ref bool flag, string message)
        {
            if (flag)
                return;

            flag = true;
            // The flag is set before logging, so each category warns at most once until
            // ResetStaticState clears it.
            Debug.LogWarning(message);
        }
    }
}
