using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using DALROVO;
using TALVOLIX;
using TelnoLio.UI.Toast;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class ConsoleCommandTests
    {
        private sealed class FixedClock : IClock
        {
            public DateTime UtcNow { get; set; } = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        }

        /// <summary>Runs the typed lines as the start does and returns what the game printed, warnings included.</summary>
        private static string Run(params string[] lines)
        {
            var output = new StringWriter();
            var (previousOut, previousError) = (Console.Out, Console.Error);
            Console.SetOut(output);
            Console.SetError(output);
            try
            {
                foreach (var line in lines) Start.Program.Execute(line);
            }
            finally
            {
                Console.SetOut(previousOut);
                Console.SetError(previousError);
            }
            return output.ToString();
        }

        /// <summary>Boots the program with its saves in a fresh folder, runs the test, then puts the folder back.</summary>
        private static void InFreshSaveFolder(Action test)
        {
            var previous = Environment.GetEnvironmentVariable("GAME_DATA_PATH");
            var folder = Path.Combine(Path.GetTempPath(), "console-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("GAME_DATA_PATH", folder);
            try
            {
                EngineLoop.Reset();
                Start.Program.Boot();
                test();
            }
            finally
            {
                Environment.SetEnvironmentVariable("GAME_DATA_PATH", previous);
                Directory.Delete(folder, true);
                EngineLoop.Reset();
            }
        }

        [Fact]
        public void PobHelpListsOnlyPobCommandsThatMatchItsFilter()
        {
            Start.Program.Boot();
            var nav = Run("pob-help NAV").Trim().Split('\n');
            Assert.Equal("POB console commands (3):", nav[0]);
            Assert.StartsWith("  pob-hub-nav [action] — Inspect", nav[1]);
            Assert.StartsWith("  pob-hub-nav clear — ", nav[2]);
            Assert.StartsWith("  pob-hub-nav state — ", nav[3]);

            Assert.Equal("No POB console commands match 'zzz'.", Run("pob-help \" zzz \"").Trim());
            var all = Run("pob-help").Trim().Split('\n');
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
                Assert.Contains("[Alert] Showed 8 alert toast(s).", Run("pob-alert-test hi 20"));
                Assert.Equal(Enumerable.Range(1, 8).Select(i => "hi #" + i), Toast.Active.Select(t => t.Request.Message));
                Toast.ClearAll();

                Assert.Contains("[Alert] Showed 1 alert toast(s).", Run("pob-alert-test solo -3"));
                Assert.Equal(new[] { "solo" }, Toast.Active.Select(t => t.Request.Message));
                Toast.ClearAll();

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
                HubNavigationService.RecordArrivalAndFlush("Hub_Bridge", _ => true);
                Assert.Equal("HubNavigation current=Hub_Bridge", Run("pob-hub-nav").Trim());
                Assert.Equal("HubNavigation current=Hub_Bridge", Run("pob-hub-nav state").Trim());
                Assert.Equal("Hub navigation state cleared.", Run("pob-hub-nav clear").Trim());
                Assert.Equal("HubNavigation current=<empty>", Run("pob-hub-nav").Trim());
                Assert.True(string.IsNullOrEmpty(HubNavigationService.Load().currentRoomName));
            });
        }
    }
}
