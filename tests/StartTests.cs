/*
 * Boots the game's entry program after resetting and ticking the engine loop, then runs typed
 * lines through it. Each line's console output is captured so the test can check that help answers
 * and that an unknown command reports an error.
 */
using System;
using System.IO;
using UnityEngine;
using Xunit;

namespace Tests
{
    public class StartTests
    {
        private static string Run(Action action)
        {
            var output = new StringWriter();
            var previous = Console.Out;
            Console.SetOut(output);
            try
            {
                action();
            }
            finally
            {
                // Restoring the previous writer in finally means a throwing action cannot leave
                // later tests writing into this capture.
                Console.SetOut(previous);
            }
            return output.ToString();
        }

        [Fact]
        public void BootsAndHandsTypedLinesToTheConsole()
        {
            EngineLoop.Reset();
            Start.Program.Boot();
            EngineLoop.Tick();

            Assert.Contains("help", Run(() => Start.Program.Execute("help")));
            Assert.StartsWith("Error:", Run(() => Start.Program.Execute("no-such-command 1")));
        }
    }
}
