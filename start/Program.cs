// The start: plays the Unity player's part for the game and no more. It runs the game's
// [RuntimeInitializeOnLoadMethod] methods in Unity's order, ticks frames on the engine stand-in's
// player loop, and hands each line typed on standard input to the Quantum Console stand-in.
// `quit`, the end of the input, or Application.Quit from the game ends it with the game's exit code.
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.Reflection;
using System.Threading;
using QFSW.QC;
using UnityEngine;

namespace Start
{
    public static class Program
    {
        private const double FrameSeconds = 1.0 / 60.0;

        // Frames ticked after the input ends, so that the work a last command started can finish.
        private const int FramesAfterInput = 30;

        public static int Main(string[] args)
        {
            var lines = new BlockingCollection<string>();
            var reader = new Thread(() =>
            {
                string line;
                while ((line = Console.In.ReadLine()) != null) lines.Add(line);
                lines.CompleteAdding();
            }) { IsBackground = true };

            Boot();
            reader.Start();
            Console.WriteLine("Game started. Type a console command (`help` lists them), or `quit`.");

            var clock = Stopwatch.StartNew();
            var framesLeft = -1;
            while (!EngineLoop.QuitRequested && framesLeft != 0)
            {
                while (lines.TryTake(out var line))
                {
                    if (line.Trim() == "quit") return EngineLoop.ExitCode;
                    Execute(line);
                }

                if (framesLeft < 0 && lines.IsCompleted) framesLeft = FramesAfterInput;
                if (framesLeft > 0) framesLeft--;
                EngineLoop.Tick();

                var wait = Time.frameCount * FrameSeconds - clock.Elapsed.TotalSeconds;
                if (wait > 0 && framesLeft < 0) Thread.Sleep(TimeSpan.FromSeconds(wait));
            }

            return EngineLoop.ExitCode;
        }

        /// <summary>What Unity's player does before the first frame: the load hooks and the command table.</summary>
        public static void Boot()
        {
            var game = Assembly.Load("Game");
            EngineLoop.RunInitializers(game, typeof(EngineLoop).Assembly);
            QuantumConsoleProcessor.GenerateCommandTable();
        }

        /// <summary>Runs one typed line as a console command and prints its result or its error.</summary>
        public static void Execute(string line)
        {
            if (string.IsNullOrWhiteSpace(line)) return;
            try
            {
                var result = QuantumConsoleProcessor.InvokeCommand(line.Trim());
                if (result != null) Console.WriteLine(result);
            }
            catch (Exception e)
            {
                while (e is TargetInvocationException && e.InnerException != null) e = e.InnerException;
                Console.WriteLine("Error: " + e.Message);
            }
        }
    }
}
