/*
 * Types commands into the game console through Start.Program.Execute and checks the printed text,
 * along with the state the commands leave in services, saves and toasts. Capture sends both
 * standard output and error into one writer. InFreshSaveFolder isolates saves. Asset fills
 * ScriptableObjects through their public properties. WithConfig swaps the loaded
 * ConfigInitSingleton and puts it back afterwards. Tests that change static state, such as the
 * idle formula, toasts or the hub navigation save, restore it in finally blocks, because each test
 * runs against shared globals.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using DALROVO;
using TALVOLIX;
using TelnoLio.UI.Toast;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ConsoleCommandTests
    {
        /// <summary>
        /// Returns a constant instant, so idle enter times and elapsed cycles come out exact
        /// instead of depending on the wall clock.
        /// </summary>
        private sealed class FixedClock : IClock
        {
            public DateTime UtcNow => new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        }

        // Runs typed lines as the start does; returns what the game printed, warnings included.
        private static string Run(params string[] lines) => Capture(() =>
        {
            // All lines run in order inside one capture, so their outputs are concatenated.
            foreach (var line in lines) Start.Program.Execute(line);
        });

        /// <summary>
        /// Output and error go to the same writer, so warnings land in place among normal lines.
        /// The previous writers are put back in finally even when the action throws. The method is
        /// internal so that other test classes can reuse it.
        /// </summary>
        internal static string Capture(Action action)
        {
            var output = new StringWriter();
            var (previousOut, previousError) = (Console.Out, Console.Error);
            Console.SetOut(output);
            Console.SetError(output);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(previousOut);
                Console.SetError(previousError);
            }
            return output.ToString();
        }

        // Boots the program on a fresh save folder, and on the old one afterwards.
        private static void InFreshSaveFolder(Action test) => SaveTests.InFreshDataFolder(_ => test());

        // An asset holding the serialized values given, as the editor saves it.
        private static T Asset<T>(params (string property, object value)[] values) where T : ScriptableObject
        {
            var asset = ScriptableObject.CreateInstance<T>();
            // GetProperty only sees public properties. A misspelled name returns null, and the
            // call then throws a NullReferenceException.
            foreach (var (property, value) in values) typeof(T).GetProperty(property).SetValue(asset, value);
            return asset;
        }

        [Fact]
        public void PobHelpListsOnlyPobCommandsThatMatchItsFilter()
        {
            Start.Program.Boot();
            // The filter NAV matches the lowercase command names, so matching ignores case. Each
            // row is an indented name followed by " — " and a description, and the split keeps
            // only the name.
            var nav = Run("pob-help NAV").Trim().Split('\n');
            Assert.Equal("POB console commands (3):", nav[0]);
            Assert.Equal(new[] { "pob-hub-nav [action]", "pob-hub-nav clear", "pob-hub-nav state" }, nav.Skip(1).Select(l => l.Trim().Split(" — ")[0]));

            // The quoted argument " zzz " comes back as 'zzz', so the filter is trimmed before it
            // is used.
            Assert.Equal("No POB console commands match 'zzz'.", Run("pob-help \" zzz \"").Trim());
            var all = Run("pob-help").Trim().Split('\n');
            // The header's count must equal the number of rows that follow it.
            Assert.Equal($"POB console commands ({all.Length - 1}):", all[0]);
            Assert.All(all.Skip(1), line => Assert.StartsWith("  pob-", line));
            Assert.Contains(all, line => line.StartsWith("  pob-drone-manufacturing-lab-list"));
        }

        [Fact]
        public void AlertTestClampsItsCountAndEachSeverityShowsOneToast()
        {
            Start.Program.Boot();
            Toast.ClearAll();
            try
            {
                // A request for 20 is clamped to 8 toasts, numbered "hi #1" through "hi #8".
                Assert.Contains("[Alert] Showed 8 alert toast(s).", Run("pob-alert-test hi 20"));
                Assert.Equal(Enumerable.Range(1, 8).Select(i => "hi #" + i), Toast.Active.Select(t => t.Request.Message));
                Toast.ClearAll();

                // A negative count still shows one toast, and a single toast carries the bare
                // message with no number.
                Assert.Contains("[Alert] Showed 1 alert toast(s).", Run("pob-alert-test solo -3"));
                Assert.Equal(new[] { "solo" }, Toast.Active.Select(t => t.Request.Message));
                Toast.ClearAll();

                // The styles test shows one toast per severity, in the order Info, Success,
                // Warning, Error.
                Run("pob-alert-styles-test");
                Assert.Equal(new[] { ToastSeverity.Info, ToastSeverity.Success, ToastSeverity.Warning, ToastSeverity.Error },
                    Toast.Active.Select(t => t.Request.Severity));
            }
            finally
            {
                Toast.ClearAll();
            }
        }

        [Fact]
        public void HubNavPrintsTheRecordedRoomAndClearForgetsIt()
        {
            InFreshSaveFolder(() =>
            {
                // Records Hub_Bridge as the current room and writes it to the fresh save, which
                // the clear step later empties again.
                HubNavigationService.RecordArrivalAndFlush("Hub_Bridge", _ => true);
                Assert.Equal("HubNavigation current=Hub_Bridge", Run("pob-hub-nav").Trim());
                Assert.Equal("HubNavigation current=Hub_Bridge", Run("pob-hub-nav state").Trim());
                Assert.Equal("Hub navigation state cleared.", Run("pob-hub-nav clear").Trim());
                Assert.Equal("HubNavigation current=<empty>", Run("pob-hub-nav").Trim());
                // Clearing also empties the saved state, not just the console's view of it.
                Assert.True(string.IsNullOrEmpty(HubNavigationService.Load().currentRoomName));
            });
        }

        [Fact]
        public void IdleGrantMovesTheCursorBackAndIdleTestPaysTheWholeCyclesItCanStillPay()
        {
            Start.Program.Boot();
            // Both commands refuse when no idle profile is set.
            Assert.Contains("IdleFormula.Profile 为 null", Run("pob-idle-grant 3"));
            Assert.Contains("[IdleTest] 请先进入挂机模式", Run("pob-idle-test 3"));

            var clock = new FixedClock();
            var paid = new List<Dictionary<ResourceType, int>>();
            // The clock and grant hook are saved here and put back in finally, because IdleFormula
            // holds them statically for every test.
            var (previousClock, previousGrant) = (IdleFormula.Clock, IdleFormula.GrantFunc);
            try
            {
                // What entering idle mode sets up; the theme's default pays 10 BloodSample a minute for up to 8 hours.
                IdleFormula.Clock = clock;
                IdleFormula.Profile = ScriptableObject.CreateInstance<IdleTheme>();
                IdleFormula.GrantFunc = rewards => { paid.Add(rewards); return true; };
                IdleFormula.EnterTime = clock.UtcNow;
                IdleFormula.ResetSession();
                // The info output later shows this bound target as BloodSample 5 - 5.
                IdleFormula.BindRewardTarget(1, new Dictionary<ResourceType, int> { [ResourceType.BloodSample] = 5 });

                Run("pob-idle-grant 3");
                // Granting 3 minutes moves EnterTime back by 3 × 60 = 180 seconds and pays nothing
                // itself.
                Assert.Equal(clock.UtcNow.AddSeconds(-180), IdleFormula.EnterTime);
                Assert.Empty(paid);

                var test = Run("pob-idle-test 2");
                Assert.Contains("[IdleTest] 触发 2 个周期 (请求=2)", test);
                Assert.Contains("<sprite name=BloodSample> +20", test);
                // Two cycles at 10 per minute give 20, paid in a single GrantFunc call.
                Assert.Equal(20, paid.Single()[ResourceType.BloodSample]);
                // The session holds 480 cycles at most, so only the 478 left are paid.
                Assert.Contains("[IdleTest] 触发 478 个周期 (请求=1000)", Run("pob-idle-test 1000"));

                var info = Run("pob-idle-info");
                Assert.Contains("(未在挂机中)", info);
                // Once the payout is done the session is reported as not idling, while the bound
                // target row still reads 5 - 5.
                Assert.Matches(@"BloodSample\s+5\s+-\s+5", info);
            }
            finally
            {
                IdleFormula.Profile = null;
                (IdleFormula.Clock, IdleFormula.GrantFunc) = (previousClock, previousGrant);
                IdleFormula.ClearRewardTarget();
                IdleFormula.EnterTime = default;
                IdleFormula.ResetSession();
            }
        }

        // Makes the config the loaded one, as the asset loader does, then puts the previous one back.
        private static void WithConfig<T>(T config, Action test) where T : ConfigInitSingleton<T>
        {
            // Current is read and written by reflection. The previous instance is restored in
            // finally even if the test fails.
            var current = typeof(ConfigInitSingleton<T>).GetProperty("Current");
            var previous = current.GetValue(null);
            config.InitializeCurrent();
            try { test(); }
            finally { current.SetValue(null, previous); }
        }

        [Fact]
        public void DroneCommandsSelectOnlyWhatTheUnlockAllowsAndListTheChoice()
        {
            InFreshSaveFolder(() =>
            {
                // The system requirement is empty, while the drone's own requirement names a quest
                // that is not done.
                var config = Asset<DroneConfig>(("SystemUnlockRequirement", new DroneUnlockRequirement()));
                config.DroneList.Add(Asset<DroneDataSO>(("Id", "Drone_Scout"), ("UnlockRequirement", new DroneUnlockRequirement("quest_not_done"))));
                // Rebuilt after the list is changed, so id lookups include the added drone.
                config.RebuildLookupDictionaries();
                WithConfig(config, () =>
                {
                    // The natural unlock holds, but forcing it off makes the effective unlock
                    // false, so selection is refused.
                    Assert.Contains("NaturalSystemUnlocked=True. EffectiveSystemUnlocked=False", Run("pob-drone-debug-unlock false"));
                    Assert.Contains("Cannot select drone: Drone_Scout", Run("pob-drone-select Drone_Scout"));
                    // With no argument the debug unlock turns the effective unlock on, and the
                    // drone can then be selected even though it reports unlocked=False.
                    Assert.Contains("EffectiveSystemUnlocked=True", Run("pob-drone-debug-unlock"));
                    Assert.Contains("Selected base=Drone_Scout", Run("pob-drone-select Drone_Scout"));
                    var list = Run("pob-drone-list");
                    Assert.Contains("SelectedBase=Drone_Scout", list);
                    Assert.Contains("Drone_Scout | selected=True | selectable=True | unlocked=False", list);

                    Run("pob-drone-select-none");
                    list = Run("pob-drone-list");
                    Assert.Contains("SelectedBase=<none>", list);
                    // Selecting none is shown as its own row named none.
                    Assert.Contains("none | selected=True", list);
                    Assert.Contains("Drone_Scout | selected=False", list);
                    // Reset forgets the choice, and the first configured drone is taken again.
                    Run("pob-drone-reset");
                    Assert.Contains("Drone_Scout | selected=True", Run("pob-drone-list"));
                });
            });
        }

        [Fact]
        public void ManufacturingLabTurnsAGrantedBlueprintIntoAPartOnceItsTimeIsDone()
        {
            InFreshSaveFolder(() =>
            {
                // The blueprint takes 600 seconds and can produce only Mod_Laser.
                var blueprint = Asset<DroneBlueprintDataSO>(("Id", "Blueprint_Laser"), ("RequiredSeconds", 600));
                blueprint.CandidatePartIds.Add("Mod_Laser");
                var config = Asset<DroneConfig>();
                config.BlueprintList.Add(blueprint);
                config.PartList.Add(Asset<DroneModDataSO>(("Id", "Mod_Laser")));
                config.RebuildLookupDictionaries();
                WithConfig(config, () =>
                {
                    // The console's argument suggestions for the grant command include the
                    // configured blueprint id.
                    Assert.Contains("Blueprint_Laser", QFSW.QC.QuantumConsoleProcessor
                        .GetSuggestions("pob-drone-manufacturing-lab-grant-blueprint ").Select(s => s.FullSignature));
                    // An unknown blueprint grants nothing, while the known one grants two copies.
                    Assert.Contains("count=0", Run("pob-drone-manufacturing-lab-grant-blueprint Blueprint_Missing 2"));
                    Assert.Contains("count=2", Run("pob-drone-manufacturing-lab-grant-blueprint Blueprint_Laser 2"));
                    // With two blueprints available, valid indices are 0 and 1, so 2 is rejected.
                    Assert.Contains("Blueprint index out of range: 2, available=2", Run("pob-drone-manufacturing-lab-start slot_0 2"));
                    Assert.Contains("Started slot=slot_0", Run("pob-drone-manufacturing-lab-start slot_0 0"));
                    // A slot that is already running cannot be started again.
                    Assert.Contains("Cannot start slot=slot_0", Run("pob-drone-manufacturing-lab-start slot_0 0"));
                    // Completing right after the start is refused because the 600 seconds have not
                    // passed.
                    Assert.Contains("Cannot complete slot=slot_0", Run("pob-drone-manufacturing-lab-complete"));

                    // Accelerating by the full 600 seconds leaves 0 remaining on the one running
                    // slot.
                    Assert.Contains("Accelerated slots=1, seconds=600", Run("pob-drone-manufacturing-lab-accelerate 600"));
                    Assert.Contains("complete=True | remainingSeconds=0", Run("pob-drone-manufacturing-lab-list"));
                    // The finished part is Mod_Laser at quality 1 with no affixes.
                    Assert.Contains("data=Mod_Laser, quality=1, affixes=0", Run("pob-drone-manufacturing-lab-complete slot_0"));

                    // The used blueprint is gone and its slot is free; the other one waits unslotted.
                    var list = Run("pob-drone-manufacturing-lab-list");
                    Assert.Single(Regex.Matches(list, "blueprintIndex="));
                    Assert.DoesNotContain("slot=slot_0", list);
                    // The profile's inventory now holds exactly the one new part.
                    Assert.Single(DroneSelectionManager.LoadProfile().PartInventory);
                });
            });
        }

        [Fact]
        public void ArchiveUnlocksAndRecordsDialogueOnceAndRefusesMissingArguments()
        {
            InFreshSaveFolder(() =>
            {
                try
                {
                    // Unlock with no id is refused before anything changes.
                    Assert.Contains("[Archive] Missing archive id.", Run("pob-archive unlock"));
                    Assert.Contains("unlock lore_gate: changed=True", Run("pob-archive unlock lore_gate"));
                    // A second unlock of the same id reports changed=False, so unlocking happens
                    // only once.
                    Assert.Contains("unlock lore_gate: changed=False", Run("pob-archive unlock lore_gate"));
                    Assert.True(POBArchiveRuntime.GetSaveData().IsUnlocked("lore_gate"));

                    // Negative entry ids are refused.
                    Assert.Contains("non-negative entry id", Run("pob-archive dialogue Intro -1"));
                    Assert.Contains("dialogue Intro#0: changed=True", Run("pob-archive dialogue Intro 0"));
                    // Marking the same dialogue entry again reports changed=False.
                    Assert.Contains("dialogue Intro#0: changed=False", Run("pob-archive dialogue Intro 0"));
                    Assert.True(POBArchiveRuntime.GetSaveData().HasSeenDialogueEntry("Intro", 0));
                }
                finally
                {
                    POBArchiveRuntime.LoadSaveData(null);
                }
            });
        }

        [Fact]
        public void TheBridgeHandsEachConsoleCodeRequestOnceEvenAfterASecondBoot()
        {
            Start.Program.Boot();
            Start.Program.Boot();
            // Booting twice must not double the bridge, so each request prints its message exactly
            // once.
            Assert.Single(Regex.Matches(Capture(() => ConsoleCode.AddResource(50)), "Player not found"));
            Assert.Single(Regex.Matches(Capture(ConsoleCode.ToggleCheatPanel), "QuantumConsole is not in game"));
        }

        [Fact]
        public void WeeklyRerollPutsTheManagerOnADebugSeedAndPrintsItsInfoAgain()
        {
            // The reset comes first so that no weekly manager exists and both commands refuse.
            EngineLoop.Reset();
            Start.Program.Boot();
            Assert.Contains("[WeeklyChallenge] Manager not available or not ready.", Run("weekly info"));
            Assert.Contains("[WeeklyChallenge] Manager or config not available.", Run("weekly reroll"));
            WithConfig(ScriptableObject.CreateInstance<WeeklyChallengeConfig>(), () =>
            {
                new GameObject("Weekly").AddComponent<DALROVO.Managers.WeeklyChallengeManager>();
                // Running the loop for half a second lets the new manager become ready before it
                // is queried.
                EngineLoop.Run(0.5f);
                Assert.Contains("Debug Rules: False", Run("weekly"));
                var reroll = Run("weekly reroll");
                // The backreference requires the seed that follows Seed: in the reprinted info to
                // equal the rerolled seed.
                Assert.Matches(@"Rerolled! seed=(\w+) \(current cycle preserved, uploads disabled\)\s+=== Weekly Challenge Info ===\s+Seed: \1 ", reroll);
                Assert.Contains("Debug Rules: True", reroll);
            });
            EngineLoop.Reset();
        }

        [Fact]
        public void CommandsWithoutTheirHostSayWhatIsMissingAndSaveGameWritesWhatIsPending()
        {
            InFreshSaveFolder(() =>
            {
                // Each command names its missing host, and change-step prints nothing at all.
                Assert.Contains("[ClassGrowth] Active player is unavailable.", Run("pob-class-grant 1"));
                Assert.Contains("IdleModeController 不存在", Run("pob-idle-enter true"));
                Assert.Contains("IdleModeController 不存在", Run("pob-idle-exit"));
                Assert.Equal("", Run("pob-change-step 2"));
                // Saving writes what is pending; with nothing pending it writes nothing.
                Run("pob-save-game");
                // With nothing pending the save writes no slot file.
                Assert.False(SaveUtilities.SlotFileExists());
                // Adding a permanent key leaves something pending, so the next save creates the
                // slot file.
                SaveUtilities.AddPermKey("ConsoleTest", 7);
                Assert.Contains("[Console] SaveGameAndFlush triggered.", Run("pob-save-game"));
                Assert.True(SaveUtilities.SlotFileExists());
            });
        }
    }
}
