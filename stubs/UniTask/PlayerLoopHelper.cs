// Stand-in for UniTask (Cysharp.Threading.Tasks): the player-loop timings and the runner that resumes
// waiting continuations on the engine stand-in's player loop, on the thread that ticks the frames.
using System;
using System.Collections.Generic;
using System.Threading;
using UnityEngine;

namespace Cysharp.Threading.Tasks
{
    public enum PlayerLoopTiming
    {
        Initialization = 0, LastInitialization = 1, EarlyUpdate = 2, LastEarlyUpdate = 3,
        FixedUpdate = 4, LastFixedUpdate = 5, PreUpdate = 6, LastPreUpdate = 7,
        Update = 8, LastUpdate = 9, PreLateUpdate = 10, LastPreLateUpdate = 11,
        PostLateUpdate = 12, LastPostLateUpdate = 13, TimeUpdate = 14, LastTimeUpdate = 15
    }

    public enum DelayType { DeltaTime, UnscaledDeltaTime, Realtime }

    /// <summary>
    /// Runs loop items at the engine stand-in's phases: FixedUpdate timings on its fixed step, the timings up
    /// to Update before the scripts' Update, LastUpdate to LastPreLateUpdate after it, the rest after LateUpdate.
    /// An item runs each frame until it returns false; one added while its phase runs starts on the next pass.
    /// </summary>
    internal static class PlayerLoopRunner
    {
        private sealed class Phase
        {
            private readonly List<Func<bool>> active = new List<Func<bool>>();
            private readonly List<Func<bool>> pending = new List<Func<bool>>();

            public void Add(Func<bool> item) { lock (pending) pending.Add(item); }

            public void Run()
            {
                lock (pending) { active.AddRange(pending); pending.Clear(); }
                int kept = 0;
                for (int i = 0; i < active.Count; i++)
                {
                    bool keep;
                    try { keep = active[i](); }
                    catch (Exception e) { UniTaskScheduler.PublishUnobserved(e); keep = false; }
                    if (keep) active[kept++] = active[i];
                }
                active.RemoveRange(kept, active.Count - kept);
            }
        }

        private static readonly Phase Fixed = new Phase(), Before = new Phase(), After = new Phase(), Late = new Phase();
        private static int mainThreadId = -1;

        static PlayerLoopRunner()
        {
            EngineLoop.FixedStep += () => Tick(Fixed);
            EngineLoop.BeforeUpdate += () => Tick(Before);
            EngineLoop.AfterUpdate += () => Tick(After);
            EngineLoop.AfterLateUpdate += () => Tick(Late);
        }

        private static void Tick(Phase phase)
        {
            mainThreadId = Environment.CurrentManagedThreadId;
            phase.Run();
        }

        /// <summary>True on the thread that ticks the loop, or anywhere before the loop first ticks.</summary>
        public static bool IsMainThread => mainThreadId == -1 || mainThreadId == Environment.CurrentManagedThreadId;

        public static void Add(PlayerLoopTiming timing, Func<bool> item)
        {
            switch (timing)
            {
                case PlayerLoopTiming.FixedUpdate: case PlayerLoopTiming.LastFixedUpdate: Fixed.Add(item); break;
                case PlayerLoopTiming.LastUpdate: case PlayerLoopTiming.PreLateUpdate: case PlayerLoopTiming.LastPreLateUpdate: After.Add(item); break;
                case PlayerLoopTiming.PostLateUpdate: case PlayerLoopTiming.LastPostLateUpdate:
                case PlayerLoopTiming.TimeUpdate: case PlayerLoopTiming.LastTimeUpdate: Late.Add(item); break;
                default: Before.Add(item); break;
            }
        }

        /// <summary>Runs the action now on the loop's thread, or on the loop's next pass from another thread.</summary>
        public static void Post(Action action)
        {
            if (IsMainThread) action();
            else Before.Add(() => { action(); return false; });
        }

        /// <summary>
        /// A task that completes when done returns true, checked once a pass at the timing from the next pass on;
        /// canceled when the token is (at once if cancelImmediately, else at the next check).
        /// </summary>
        public static UniTask Poll(PlayerLoopTiming timing, CancellationToken token, bool cancelImmediately, Func<bool> done)
        {
            if (token.IsCancellationRequested) return UniTask.FromCanceled(token);
            var promise = new UniTaskPromise();
            var registration = cancelImmediately && token.CanBeCanceled
                ? token.Register(() => promise.TrySetCanceled(token)) : default;
            Add(timing, () =>
            {
                if (promise.IsDone) { registration.Dispose(); return false; }
                if (token.IsCancellationRequested) { registration.Dispose(); promise.TrySetCanceled(token); return false; }
                bool finished;
                try { finished = done(); }
                catch (Exception e) { registration.Dispose(); promise.TrySetException(e); return false; }
                if (!finished) return true;
                registration.Dispose();
                promise.TrySetResult();
                return false;
            });
            return new UniTask(promise);
        }

        /// <summary>A test of elapsed time of the given kind, counted from now, for Delay, Timeout and CancelAfterSlim.</summary>
        public static Func<bool> Elapsed(TimeSpan span, DelayType type)
        {
            double seconds = span.TotalSeconds, elapsed = 0;
            switch (type)
            {
                case DelayType.Realtime:
                    var clock = System.Diagnostics.Stopwatch.StartNew();
                    return () => clock.Elapsed.TotalSeconds >= seconds;
                case DelayType.UnscaledDeltaTime:
                    return () => (elapsed += Time.unscaledDeltaTime) >= seconds;
                default:
                    return () => (elapsed += Time.deltaTime) >= seconds;
            }
        }
    }
}
