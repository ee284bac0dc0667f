/*
 * Runs an automated check in a debug player build, enabled by a command-line flag, and reports the
 * result as a JSON status file, a screenshot and the process exit code. Configure runs first,
 * after assemblies load: it reads the arguments, prepares the output folder and redirects saves
 * into it. Bootstrap runs after the first scene loads and, only if Configure left no issue,
 * creates a persistent object that carries this component. Its coroutine polls until the main menu
 * and config bundle are ready, then loads, projects and validates the config. Complete captures
 * the screen, writes the status atomically and quits.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;

namespace DALROVO.Extraction
{
    /// <summary>
    /// The very low execution order makes this component's Start run ahead of scripts with a higher
    /// order.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    internal sealed class ExtractionConfigSmokePlayerRunner : MonoBehaviour
    {
        /// <summary>
        /// Passing false to the constructor means the status JSON is written without a byte order
        /// mark.
        /// </summary>
        private static readonly UTF8Encoding Utf8NoBom = new(false);
        /// <summary>
        /// Must match a whole argument exactly, ignoring case.
        /// </summary>
        private const string EnableArg = "--pob-extraction-config-smoke";
        /// <summary>
        /// A prefix: the folder path follows the equals sign in the same argument.
        /// </summary>
        private const string OutputArg = "--pob-extraction-config-smoke-output=";
        private const string StatusFileName = "extraction-config-smoke-status.json";
        private const string ScreenshotFileName = "extraction-config-smoke.png";
        /// <summary>
        /// Every failure exits with 2 and a pass exits with 0, and the status file's exitCode
        /// mirrors this.
        /// </summary>
        private const int FailureExitCode = 2;
        /// <summary>
        /// At 0.2 seconds of realtime per poll, 450 polls allow about 90 seconds plus frame time
        /// before the startup timeout.
        /// </summary>
        private const int MaxPollCount = 450;
        private const float ScreenshotSettleSeconds = 2f;
        /// <summary>
        /// Static state shared between the two load hooks; Configure fills it before Bootstrap
        /// reads it.
        /// </summary>
        private static bool started;
        private static bool requested;
        private static string outputRoot = string.Empty;
        private static string outputPreparationIssue = string.Empty;

        /// <summary>
        /// AfterAssembliesLoaded fires before AfterSceneLoad, so the output folder and save
        /// redirection exist before any scene code runs.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        private static void Configure()
        {
            // Every static is reset first, so the checks below see only values from this launch.
            started = false;
            requested = IsEnabled();
            outputRoot = string.Empty;
            outputPreparationIssue = string.Empty;
            if (!requested)
            {
                return;
            }

            if (!Debug.isDebugBuild)
            {
                // Clearing the flag turns Bootstrap into a no-op, so non-debug players ignore the
                // argument entirely.
                requested = false;
                return;
            }

            try
            {
                outputRoot = ResolveOutputRoot();
                if (string.IsNullOrWhiteSpace(outputRoot))
                {
                    // Returning here leaves outputRoot empty, and Bootstrap then logs this message
                    // and quits with the failure code.
                    outputPreparationIssue =
                        "Output argument is required.";
                    return;
                }
                Directory.CreateDirectory(outputRoot);
                // Old artifacts are removed so a status file or screenshot left by an earlier run
                // cannot be read as this run's result.
                DeleteOutputArtifact(StatusFileName);
                DeleteOutputArtifact(StatusFileName + ".tmp");
                DeleteOutputArtifact(ScreenshotFileName);
                // Saves go to a "save" subfolder of the output root, keeping the run's save data
                // apart from the player's normal location.
                var explicitSaveDirectory = Path.Combine(
                    outputRoot,
                    "save");
                Directory.CreateDirectory(explicitSaveDirectory);
                SaveUtilities
                    .SetPersistentDataPathOverrideForAutomation(
                        explicitSaveDirectory);
            }
            catch (Exception exception)
            {
                outputPreparationIssue =
                    "Could not prepare smoke output and save isolation: " +
                    exception.Message;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            // The started guard makes a second call a no-op, so only one carrier object is
            // created.
            if (started || !requested)
            {
                return;
            }
            started = true;

            // Either an empty root or a recorded issue means no valid place exists to write a
            // status file, so the process only logs and exits.
            if (string.IsNullOrWhiteSpace(outputRoot) ||
                !string.IsNullOrWhiteSpace(outputPreparationIssue))
            {
                Debug.LogError(
                    "[ExtractionConfigSmoke] " + outputPreparationIssue);
                Application.Quit(FailureExitCode);
                return;
            }

            var carrier = new GameObject(
                nameof(ExtractionConfigSmokePlayerRunner));
            // Keeping the carrier across scene loads keeps the coroutine alive while the game
            // moves to its menu scene.
            DontDestroyOnLoad(carrier);
            carrier.AddComponent<ExtractionConfigSmokePlayerRunner>();
        }

        private void Start()
        {
            StartCoroutine(Run());
        }

        private IEnumerator Run()
        {
            // Setting this lets the run keep progressing when the window is not focused.
            Application.runInBackground = true;
            if (!Debug.isDebugBuild)
            {
                yield return Complete(
                    false,
                    "development_build_required",
                    "Smoke requires a Development Player.");
                yield break;
            }

            for (var poll = 0; poll < MaxPollCount; poll++)
            {
                // The feature switch is checked on every poll, so it fails at once if it opens at
                // any point during startup.
                if (ExtractionFeatureSwitch.Enabled)
                {
                    yield return Complete(
                        false,
                        "entry_gate_open",
                        "Extraction feature must remain disabled.");
                    yield break;
                }

                // The menu counts as stable only when both managers exist, the game is in the UI
                // state and no run mode is active.
                var mainMenuReady =
                    GameManager.Instance != null &&
                    POBSceneManager.Instance != null &&
                    GameManager.CurrentGameState == GameState.UI &&
                    POBSceneManager.CurrentRunMode == GameRunMode.None;
                var bundle = DALROVOExtractionConfigBundle.Current;
                if (mainMenuReady && bundle != null)
                {
                    // The steps run in a fixed order: load the snapshot, project it into a config,
                    // then validate. Each failure reports its own status and stops.
                    string snapshotError = string.Empty;
                    if (!bundle.TryLoadSnapshot(ref snapshotError))
                    {
                        yield return Complete(
                            false,
                            "bundle_invalid",
                            snapshotError);
                        yield break;
                    }
                    ExtractionPlayableConfig config = null;
                    if (!bundle.TryCreateConfig(out config) ||
                        config == null)
                    {
                        yield return Complete(
                            false,
                            "projection_failed",
                            "Bundle could not create the domain config.");
                        yield break;
                    }
                    string configError = string.Empty;
                    if (!ExtractionPlayableConfigValidator
                            .TryValidatePlayerConfig(
                                config,
                                "starter-map",
                                out configError))
                    {
                        yield return Complete(
                            false,
                            "domain_invalid",
                            configError);
                        yield break;
                    }

                    // A pass means the config is valid while the feature switch stayed closed, as
                    // the status name says.
                    yield return Complete(
                        true,
                        "config_ready_entry_closed",
                        string.Empty);
                    yield break;
                }

                yield return new WaitForSecondsRealtime(0.2f);
            }

            // The detail tells a missing bundle apart from a menu that never settled.
            var detail = DALROVOExtractionConfigBundle.Current == null ?
                "Config bundle was not initialized before timeout." :
                "Player did not reach the stable main menu before timeout.";
            yield return Complete(
                false,
                "startup_timeout",
                detail);
        }

        private IEnumerator Complete(
            bool passed,
            string status,
            string detail)
        {
            // Used by every outcome, including failures, so each result still leaves a screenshot
            // attempt and a status file.
            Directory.CreateDirectory(outputRoot);
            // The two-second realtime wait and the end-of-frame wait let the frame settle before
            // the capture.
            yield return new WaitForSecondsRealtime(ScreenshotSettleSeconds);
            yield return new WaitForEndOfFrame();

            var screenshotPath = Path.Combine(
                outputRoot,
                ScreenshotFileName);
            ScreenCapture.CaptureScreenshot(screenshotPath);
            // The bound is Mathf.CeilToInt(30 / 0.5), which is 60 end-of-frame waits. The loop
            // stops early once the file exists and is not empty.
            for (var attempt = 0;
                 attempt < Mathf.CeilToInt(30f / 0.5f);
                 attempt++)
            {
                yield return new WaitForEndOfFrame();
                if (File.Exists(screenshotPath) &&
                    new FileInfo(screenshotPath).Length > 0L)
                {
                    break;
                }
            }
            if (!File.Exists(screenshotPath) ||
                new FileInfo(screenshotPath).Length <= 0L)
            {
                // A missing or empty screenshot overrides any earlier result, even a pass, and the
                // empty path is recorded in the JSON.
                passed = false;
                status = "screenshot_failed";
                detail = "Player screenshot was not written.";
                screenshotPath = string.Empty;
            }

            // The switch is checked again after the waits above, since it could open between the
            // pass and this point.
            if (passed && ExtractionFeatureSwitch.Enabled)
            {
                passed = false;
                status = "entry_gate_open";
                detail = "Extraction feature became enabled before smoke completion.";
            }

            if (!TryWriteResult(
                    passed,
                    status,
                    detail,
                    screenshotPath))
            {
                // If the status cannot be written, the exit code is the only signal left, so the
                // process quits at once.
                Application.Quit(FailureExitCode);
                yield break;
            }

            // The one-second realtime pause comes before the quit that carries the final exit
            // code.
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit(passed ? 0 : FailureExitCode);
        }

        /// <summary>
        /// JsonUtility serializes only the public fields of a Serializable class, so every fields
        /// here is public.
        /// </summary>
        [Serializable]
        private sealed class SmokeResult
        {
            public bool passed;
            public string status;
            public int exitCode;
            public string detail;
            /// <summary>
            /// These four identity fields are fixed values written into every result, whatever the
            /// outcome.
            /// </summary>
            public string configSetId;
            public string schemaId;
            public int schemaVersion;
            public string schemaHash;
            public bool featureEnabled;
            public string screenshotPath;
            public string applicationVersion;
            public string unityVersion;
            public string writtenAt;
        }

        private static bool IsEnabled()
        {
            // A missing flag leaves requested false in Configure.
            return System.Environment.GetCommandLineArgs()
                .Any(value =>
                    string.Equals(
                        value,
                        EnableArg,
                        StringComparison.OrdinalIgnoreCase));
        }

        private static string ResolveOutputRoot()
        {
            // Only the first argument with the prefix is used.
            var argument = System.Environment.GetCommandLineArgs()
                .FirstOrDefault(value =>
                    value.StartsWith(
                        OutputArg,
                        StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(argument))
            {
                return string.Empty;
            }
            // For example, --pob-extraction-config-smoke-output="out" gives "out" after the
            // prefix, whitespace and quotes are removed. Path.GetFullPath then resolves it against
            // the current working directory.
            var value = argument.Substring(
                OutputArg.Length).Trim().Trim('"');
            return string.IsNullOrWhiteSpace(value) ?
                string.Empty :
                Path.GetFullPath(value);
        }

        private static bool TryWriteResult(
            bool passed,
            string status,
            string detail,
            string screenshotPath)
        {
            // Any exception, from I/O or serialization, is turned into false so Complete can fall
            // back to the exit code.
            try
            {
                Directory.CreateDirectory(outputRoot);
                var result = new SmokeResult
                {
                    passed = passed,
                    status = status,
                    exitCode = passed ? 0 : FailureExitCode,
                    detail = detail ?? string.Empty,
                    configSetId = "pob.extraction",
                    schemaId = "urn:studio:pob:extraction",
                    schemaVersion = 10,
                    schemaHash =
                        "9f99aaa5d892221504d98592d0274a5f194ad0bbbc3597c08f3e239f92f09b78",
                    featureEnabled =
                        ExtractionFeatureSwitch.Enabled,
                    screenshotPath =
                        screenshotPath ?? string.Empty,
                    applicationVersion = Application.version,
                    unityVersion = Application.unityVersion,
                    writtenAt =
                        DateTime.UtcNow.ToString("o")
                };
                var json = JsonUtility.ToJson(result, true);
                var finalPath = Path.Combine(
                    outputRoot,
                    StatusFileName);
                // The JSON goes to a temporary file first, then Replace or Move puts it in place,
                // so a reader of the final path never sees half a file.
                var temporaryPath = finalPath + ".tmp";
                File.WriteAllText(
                    temporaryPath,
                    json,
                    Utf8NoBom);
                if (File.Exists(finalPath))
                {
                    // The null backup argument means no backup copy of the old status is kept.
                    File.Replace(
                        temporaryPath,
                        finalPath,
                        null);
                }
                else
                {
                    File.Move(temporaryPath, finalPath);
                }
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void DeleteOutputArtifact(string fileName)
        {
            // Relies on Configure having set outputRoot before it is called.
            var path = Path.Combine(outputRoot, fileName);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
    }
}
