using System;
using System.Diagnostics;
using System.IO;
using DALROVO;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class SaveTests
    {
        // Runs the body with GAME_DATA_PATH on a fresh folder and the game booted on it (the boot's
        // load hooks drop SaveUtilities' cached paths); afterwards the old path is booted again.
        private static void InFreshDataFolder(Action<string> body)
        {
            var previous = Environment.GetEnvironmentVariable("GAME_DATA_PATH");
            var folder = Path.Combine(Path.GetTempPath(), "save-test-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            Environment.SetEnvironmentVariable("GAME_DATA_PATH", folder);
            try
            {
                EngineLoop.Reset();
                Start.Program.Boot();
                body(folder);
            }
            finally
            {
                Environment.SetEnvironmentVariable("GAME_DATA_PATH", previous);
                EngineLoop.Reset();
                Start.Program.Boot();
                Directory.Delete(folder, true);
            }
        }

        // Starts the built start program as a new process on the folder and types the lines into it.
        private static string RunNewProcess(string folder, params string[] lines)
        {
            var start = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            {
                RedirectStandardInput = true,
                RedirectStandardOutput = true,
                RedirectStandardError = true,
            };
            start.ArgumentList.Add(Path.Combine(AppContext.BaseDirectory, "Start.dll"));
            start.Environment["GAME_DATA_PATH"] = folder;
            using var process = Process.Start(start);
            var error = process.StandardError.ReadToEndAsync();
            foreach (var line in lines) process.StandardInput.WriteLine(line);
            process.StandardInput.WriteLine("quit");
            var output = process.StandardOutput.ReadToEnd();
            Assert.True(process.WaitForExit(60000));
            return output + error.Result;
        }

        [Fact]
        public void ASlotSavedThroughSaveUtilitiesLoadsBackInANewProcess()
        {
            InFreshDataFolder(folder =>
            {
                SaveUtilities.AddPermKey(HubNavigationService.SaveKey, new HubNavigationSaveData { currentRoomName = "Hub_Forge" });
                Start.Program.Execute("pob-save-game");
                Assert.True(File.Exists(Path.Combine(folder, "Slot_1.es3")));

                var output = RunNewProcess(folder, "pob-hub-nav state");
                Assert.Contains("HubNavigation current=Hub_Forge", output);

                // Clearing in a new process is stored too: a third one reads the empty record.
                RunNewProcess(folder, "pob-hub-nav clear");
                Assert.Contains("HubNavigation current=<empty>", RunNewProcess(folder, "pob-hub-nav state"));
            });
        }
    }
}
