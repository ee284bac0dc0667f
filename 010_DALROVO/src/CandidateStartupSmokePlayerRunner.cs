/*
 * Runs a packaged-build smoke test that stays inactive unless the enable flag is on the command
 * line. Before the first scene loads it resolves the output folder, deletes old results, turns off
 * analytics through reflection and redirects save data into the output folder. The static fields
 * carry the outcome of that step into Bootstrap, which runs after the scene loads. Bootstrap
 * either fails fast or attaches a persistent runner whose coroutine polls for the main menu,
 * optionally plays a basic run under the "full" profile, writes result.json atomically through a
 * temp file, and quits with 0 or 2.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using TALVOLIX;

namespace DALROVO
{
    /// <summary>
    /// Opt-in package smoke hook.  It is asleep unless the same player already launched with
    /// --pob-candidate-startup-smoke authorizes it, and every write target is a non-user path.
    /// </summary>
    [DefaultExecutionOrder(-10000)]
    internal sealed class CandidateStartupSmokePlayerRunner : MonoBehaviour
    {
        private const string EnableArg = "--pob-candidate-startup-smoke";
        private const string OutputArg = "--pob-candidate-startup-smoke-output=";
        private const string ProfileArg = "--pob-self-test-profile=";
        private const string RunIdArg = "--pob-self-test-run-id=";
        private const string SuiteRevision = "pob-packaged-v1";
        private const string StatusFileName = "result.json";
        private const int FailureExitCode = 2;
        /// <summary>
        /// 450 polls at 0.2 seconds each allow about 90 realtime seconds, plus frame time, to reach
        /// the menu.
        /// </summary>
        private const int MaxPollCount = 450;

        [Serializable]
        private sealed class StartupResult
        {
            /// <summary>
            /// JsonUtility uses these field names as JSON keys, so renaming a field changes the
            /// result file's schema.
            /// </summary>
            public bool passed; public string status; public int exitCode; public string detail;
            public string applicationVersion; public string unityVersion; public string writtenAt;
            public string profile; public string run_id; public string suite_revision;
            public bool isolated; public int executed; public int failed; public int required_skipped;
            public CaseResult[] cases;
        }

        [Serializable]
        private sealed class CaseResult
        {
            public string id; public bool passed; public bool skipped;
        }

        private static readonly UTF8Encoding Utf8NoBom = new UTF8Encoding(false);
        /// <summary>
        /// Guards Bootstrap so that a second AfterSceneLoad call does nothing.
        /// </summary>
        private static bool started;
        private static bool requested;
        private static string outputRoot = string.Empty;
        /// <summary>
        /// A non-empty value means preparation failed. Bootstrap reads it to decide whether to
        /// abort.
        /// </summary>
        private static string outputPreparationIssue = string.Empty;
        private static string profile = "smoke";
        private static string runId = string.Empty;
        private bool gameplayPassed;
        private bool restartPassed;
        private bool fullPassed;

        // Isolation must be authorized before any scene attaches this hook, including the main menu.
        // SubsystemRegistration is too late for the look-preferences save service.
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        private static void ConfigureIsolation()
        {
            // All static state is reset here, so values from an earlier initialization in the same
            // domain cannot leak into this run.
            started = false;
            requested = IsEnabled();
            outputRoot = string.Empty;
            outputPreparationIssue = string.Empty;
            // The profile and run id are parsed even when the hook is not requested, but they are
            // only used once it is.
            profile = ResolveValue(ProfileArg, "smoke");
            runId = ResolveValue(RunIdArg, string.Empty);
            if (!requested) return;
            try
            {
                outputRoot = ResolveOutputRoot();
                if (string.IsNullOrWhiteSpace(outputRoot)) { outputPreparationIssue = "Output argument is required."; return; }
                Directory.CreateDirectory(outputRoot);
                // Old outputs are deleted, so a stale result.json cannot be mistaken for this
                // run's outcome.
                DeleteOutputArtifact(StatusFileName);
                DeleteOutputArtifact("result.json.tmp");
                // When analytics isolation fails, the save override below is skipped and Bootstrap
                // reports isolation_failed.
                if (!TryEnableAnalyticsIsolation())
                {
                    outputPreparationIssue = "Analytics isolation SDK is not available in this package set.";
                    return;
                }
                string saveRoot = Path.Combine(outputRoot, "save");
                Directory.CreateDirectory(saveRoot);
                // Redirects save data into the output folder's save subfolder, keeping the smoke
                // run away from the user's real save files.
                SaveUtilities.SetPersistentDataPathOverrideForAutomation(saveRoot);
                Debug.Log($"[CandidateStartupSmoke] Isolation configured for {profile}.");
            }
            catch (Exception ex)
            {
                outputPreparationIssue = "Could not prepare smoke output and save isolation: " + ex.Message;
            }
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        private static void Bootstrap()
        {
            if (started || !requested) return;
            started = true;
            // Without an output root no result can be written, so the process only logs and exits
            // with code 2.
            if (string.IsNullOrWhiteSpace(outputRoot) || !string.IsNullOrWhiteSpace(outputPreparationIssue))
            {
                Debug.LogError("[CandidateStartupSmoke] " + outputPreparationIssue);
                if (!string.IsNullOrWhiteSpace(outputRoot))
                    TryWriteResult(false, "isolation_failed", FailureExitCode, outputPreparationIssue, BuildCaseResults(false, false, false));
                Application.Quit(FailureExitCode);
                return;
            }
            GameObject host = new GameObject("CandidateStartupSmokePlayerRunner");
            DontDestroyOnLoad(host);
            // GetComponent returns the component just added, so the coroutine runs on a host that
            // survives scene loads.
            host.AddComponent<CandidateStartupSmokePlayerRunner>().StartCoroutine(host.GetComponent<CandidateStartupSmokePlayerRunner>().Run());
            Debug.Log("[CandidateStartupSmoke] Runner attached before the first scene.");
        }

        private IEnumerator Run()
        {
            // Keeps frames and realtime waits going when the window loses focus.
            Application.runInBackground = true;
            int attempt;
            for (attempt = 0; attempt < MaxPollCount; attempt++)
            {
                // The stable main menu means both singletons exist, the game state is UI, and no
                // run mode is active.
                if (GameManager.Instance != null && POBSceneManager.Instance != null
                    && GameManager.CurrentGameState == GameState.UI
                    && POBSceneManager.CurrentRunMode == GameRunMode.None)
                {
                    // The comparison is case-sensitive, so only "full" runs gameplay. Any other
                    // profile passes on reaching the menu alone.
                    if (profile == "full")
                    {
                        yield return RunFullGameplaySmoke();
                        if (!fullPassed)
                        {
                            TryWriteResult(false, "full_gameplay_failed", FailureExitCode,
                                "Full profile did not complete isolated gameplay and return to the menu.",
                                BuildCaseResults(true, gameplayPassed, restartPassed));
                            Application.Quit(FailureExitCode);
                            yield break;
                        }
                    }
                    // If the result cannot be written, the process exits with 2 even though the
                    // menu was reached.
                    if (!TryWriteResult(true, "passed", 0, string.Empty,
                            BuildCaseResults(true, gameplayPassed, restartPassed)))
                    {
                        Application.Quit(FailureExitCode);
                        yield break;
                    }
                    // Give the infrastructure a moment to observe the result before exiting.
                    yield return new WaitForSecondsRealtime(1f);
                    Application.Quit(0);
                    yield break;
                }
                yield return new WaitForSecondsRealtime(0.2f);
            }
            // Reached only after every poll has run out without the menu appearing.
            TryWriteResult(false, "startup_failed", FailureExitCode, "Candidate did not reach the stable main menu.",
                BuildCaseResults(false, false, false));
            yield return new WaitForSecondsRealtime(1f);
            Application.Quit(FailureExitCode);
        }

        private static bool IsEnabled()
        {
            // Matches the whole argument exactly, ignoring case.
            return System.Environment.GetCommandLineArgs().Any(value => string.Equals(value, EnableArg, StringComparison.OrdinalIgnoreCase));
        }

        private static string ResolveOutputRoot()
        {
            string raw = System.Environment.GetCommandLineArgs()
                .FirstOrDefault(value => value.StartsWith(OutputArg, StringComparison.OrdinalIgnoreCase));
            if (string.IsNullOrWhiteSpace(raw)) return string.Empty;
            // Strips the prefix, whitespace and quotes, then makes the path absolute. A relative
            // value such as out/run1 resolves against the process's current directory.
            string value = raw.Substring(OutputArg.Length).Trim().Trim('"');
            return string.IsNullOrWhiteSpace(value) ? string.Empty : Path.GetFullPath(value);
        }

        private static string ResolveValue(string prefix, string fallback)
        {
            string raw = System.Environment.GetCommandLineArgs()
                .FirstOrDefault(value => value.StartsWith(prefix, StringComparison.OrdinalIgnoreCase));
            // The first matching argument wins. An argument that is present but empty, like
            // "--pob-self-test-profile=", yields an empty string, not the fallback.
            return string.IsNullOrWhiteSpace(raw) ? fallback : raw.Substring(prefix.Length).Trim().Trim('"');
        }

        private static bool TryEnableAnalyticsIsolation()
        {
            try
            {
                // Reflection keeps POB compilable in package graphs that do not vendor the TALVOLIX SDK.
                Type bootstrap = Type.GetType("TALVOLIX.Analytics.AnalyticsBootstrap, TALVOLIX.Analytics");
                if (bootstrap == null) { Debug.LogError("[CandidateStartupSmoke] Analytics isolation type is unavailable."); return false; }
                // DisableForAutomation must be public, static and take no parameters. Exceptions
                // it throws arrive wrapped by Invoke, which is why the catch prefers
                // InnerException.
                MethodInfo method = bootstrap.GetMethod("DisableForAutomation", BindingFlags.Public | BindingFlags.Static);
                if (method == null) { Debug.LogError("[CandidateStartupSmoke] Analytics isolation method is unavailable."); return false; }
                method.Invoke(null, null);
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError("[CandidateStartupSmoke] Analytics isolation failed: " + (ex.InnerException?.Message ?? ex.Message));
                return false;
            }
        }

        private IEnumerator RunFullGameplaySmoke()
        {
            fullPassed = false; gameplayPassed = false; restartPassed = false;
            // Uses a fixed encoded seed. If the run cannot start, all three flags stay false.
            if (!DifficultyPanel.TryStartBasicRun(TALVOLIXSeedUtility.Encode(0x0A11CE01U, true)))
                yield break;
            // Waits up to 300 polls of 0.2 seconds, about 60 seconds, for an extraction run in the
            // gameplay state.
            for (int attempt = 0; attempt < 300; attempt++)
            {
                if (POBSceneManager.CurrentRunMode == GameRunMode.Extraction
                    && GameManager.CurrentGameState == GameState.Gameplay)
                {
                    gameplayPassed = true;
                    var player = Player.Instance;
                    player?.SetPlayerActive(false, true);
                    break;
                }
                yield return new WaitForSecondsRealtime(0.2f);
            }
            if (!gameplayPassed) yield break;
            // Waits up to another 60 seconds for the game to come back to the menu. Nothing in
            // this loop drives that return.
            for (int attempt = 0; attempt < 300; attempt++)
            {
                if (GameManager.CurrentGameState == GameState.UI
                    && POBSceneManager.CurrentRunMode == GameRunMode.None)
                {
                    restartPassed = true; fullPassed = true;
                    yield break;
                }
                yield return new WaitForSecondsRealtime(0.2f);
            }
        }

        private static bool TryWriteResult(bool passed, string status, int exitCode, string detail,
            CaseResult[] cases)
        {
            try
            {
                Directory.CreateDirectory(outputRoot);
                // For example, a full profile where gameplay failed gives main_menu passed,
                // gameplay failed and restart skipped, so executed is 2, failed is 1 and
                // required_skipped is 1.
                int executed = cases.Count(item => !item.skipped);
                int failed = cases.Count(item => !item.skipped && !item.passed);
                int skipped = cases.Count(item => item.skipped);
                var result = new StartupResult
                {
                    passed = passed, status = status, exitCode = exitCode, detail = detail ?? string.Empty,
                    applicationVersion = Application.version, unityVersion = Application.unityVersion,
                    writtenAt = DateTime.UtcNow.ToString("o"), profile = profile, run_id = runId,
                    suite_revision = SuiteRevision, isolated = true, executed = executed,
                    failed = failed, required_skipped = skipped, cases = cases
                };
                string json = JsonUtility.ToJson(result, true);
                string finalPath = Path.Combine(outputRoot, StatusFileName);
                string tempPath = finalPath + ".tmp";
                // Writing to .tmp first means readers never see a partial result.json. Move fails
                // if the target exists, hence Replace, with no backup, in that case.
                File.WriteAllText(tempPath, json, Utf8NoBom);
                if (File.Exists(finalPath)) File.Replace(tempPath, finalPath, null);
                else File.Move(tempPath, finalPath);
                Debug.Log($"[CandidateStartupSmoke] Result {status} written to {finalPath}.");
                return true;
            }
            catch (Exception ex)
            {
                Debug.LogError("[CandidateStartupSmoke] Could not write result: " + ex.Message);
                return false;
            }
        }

        private static CaseResult[] BuildCaseResults(bool mainMenuPassed, bool gameplayCasePassed, bool restartCasePassed)
        {
            // Profiles other than "full" report only the main_menu case.
            if (profile != "full")
                return new CaseResult[] { new CaseResult { id = "main_menu", passed = mainMenuPassed } };
            return new CaseResult[]
            {
                new CaseResult { id = "main_menu", passed = mainMenuPassed },
                new CaseResult { id = "gameplay", passed = gameplayCasePassed, skipped = !mainMenuPassed },
                new CaseResult { id = "restart", passed = restartCasePassed, skipped = !gameplayCasePassed }
            };
        }

        private static void DeleteOutputArtifact(string fileName)
        {
            string path = Path.Combine(outputRoot, fileName);
            if (File.Exists(path)) File.Delete(path);
        }
    }
}
