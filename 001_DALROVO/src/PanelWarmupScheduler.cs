/*
 * Warms registered panels one at a time on Unity's player loop. Callers enqueue panel keys under a
 * reason. A single async drain loop takes each request, asks the panel manager to warm the panel,
 * and can also await child components that implement the warmup interface. Static sets track each
 * key as queued, running or completed. A map from reason to cancellation source lets callers drop
 * pending work and cancel the step in flight. Subsystem registration resets all state.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Cysharp.Threading.Tasks;
using UnityEngine;

namespace DALROVO
{
    public static class PanelWarmupScheduler
    {
        /// <summary>
        /// The reason is normalized at construction so queued entries and CancelReason compare the
        /// same string; for example, null and "  " both become "Unknown".
        /// </summary>
        private readonly struct QueuedWarmup
        {
            public QueuedWarmup(POBPanelKey panelKey, string reason, bool warmContent)
            {
                PanelKey = panelKey;
                Reason = NormalizeReason(reason);
                WarmContent = warmContent;
            }

            public POBPanelKey PanelKey { get; }
            public string Reason { get; }
            public bool WarmContent { get; }

            public static string NormalizeReason(string reason)
            {
                return string.IsNullOrWhiteSpace(reason) ? "Unknown" : reason;
            }
        }

        private const string LogPrefix = "[PanelWarmup]";
        private static readonly Queue<QueuedWarmup> Queue = new();
        private static readonly HashSet<POBPanelKey> Queued = new();
        private static readonly HashSet<POBPanelKey> Running = new();
        private static readonly HashSet<POBPanelKey> Completed = new();
        private static readonly Dictionary<string, CancellationTokenSource> RunningReasons = new();

        /// <summary>
        /// Guards the drain loop so only one RunAsync instance processes the queue at a time.
        /// </summary>
        private static bool running;

        /// <summary>
        /// A key that is already queued, running or completed is ignored. Heavy content panels
        /// always get content warmup, whatever the flag says. Each accepted call starts RunAsync,
        /// which returns at once if a loop is already draining.
        /// </summary>
        public static void Enqueue(POBPanelKey key, string reason, bool warmContent = false)
        {
            if (!CanWarm(key) || Queued.Contains(key) || Running.Contains(key) || Completed.Contains(key))
            {
                return;
            }

            Queued.Add(key);
            Queue.Enqueue(new QueuedWarmup(key, reason, warmContent || IsHeavyContentPanel(key)));
            RunAsync().Forget();
        }

        /// <summary>
        /// All requests share one reason, so a single CancelReason call drops every one of them
        /// still queued.
        /// </summary>
        public static void EnqueueMany(IEnumerable<PanelWarmupRequest> requests, string reason)
        {
            if (requests == null)
            {
                return;
            }

            foreach (var request in requests)
            {
                Enqueue(request.PanelKey, reason, request.WarmContent);
            }
        }

        /// <summary>
        /// Drops pending entries with this reason, then cancels the warmup in flight if it was
        /// registered under it. A cancelled key is not marked completed, so it can be enqueued
        /// again.
        /// </summary>
        public static void CancelReason(string reason)
        {
            var normalized = QueuedWarmup.NormalizeReason(reason);
            RemoveQueuedReason(normalized);

            if (RunningReasons.TryGetValue(normalized, out var cancellationTokenSource))
            {
                cancellationTokenSource.Cancel();
            }
        }

        public static bool IsHeavyContentPanel(POBPanelKey key)
        {
            return key == POBPanelKey.CollectionPanel
                || key == POBPanelKey.NpcCollectionPanel;
        }

        /// <summary>
        /// Runs at startup before scene load and clears static state left from an earlier play
        /// session, which matters when domain reload is off.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetState()
        {
            Queue.Clear();
            Queued.Clear();
            Running.Clear();
            Completed.Clear();
            foreach (var cancellationTokenSource in RunningReasons.Values)
            {
                cancellationTokenSource.Dispose();
            }
            RunningReasons.Clear();
            running = false;
        }

        private static bool CanWarm(POBPanelKey key)
        {
            // The default key and the start panel are never warmed.
            return key != default(POBPanelKey) && key != POBPanelKey.StartPanel;
        }

        private static async UniTaskVoid RunAsync()
        {
            if (running)
            {
                return;
            }

            running = true;
            try
            {
                // Deferring to the next Update lets a burst of Enqueue calls in one frame fill the
                // queue before draining starts.
                await UniTask.Yield(PlayerLoopTiming.Update);
                while (Queue.Count > 0)
                {
                    var request = Queue.Dequeue();
                    Queued.Remove(request.PanelKey);

                    if (Completed.Contains(request.PanelKey) || Running.Contains(request.PanelKey))
                    {
                        continue;
                    }

                    Running.Add(request.PanelKey);
                    try
                    {
                        await WarmupAsync(request);
                    }
                    finally
                    {
                        Running.Remove(request.PanelKey);
                    }

                    // Yielding a frame between panels spreads the cost across frames.
                    await UniTask.Yield(PlayerLoopTiming.Update);
                }
            }
            finally
            {
                running = false;
                // If the loop exited with entries left, such as after an escaped exception, a
                // fresh loop starts now that the flag is clear.
                if (Queue.Count > 0)
                {
                    RunAsync().Forget();
                }
            }
        }

        private static async UniTask WarmupAsync(QueuedWarmup request)
        {
            var panelManager = PanelManager.Instance;
            // With no panel manager the request is dropped and not marked completed, so the key
            // can be enqueued later.
            if (panelManager == null)
            {
                return;
            }

            var cancellationTokenSource = new CancellationTokenSource();
            // Stored under its reason so CancelReason can reach this step while it runs.
            RunningReasons[request.Reason] = cancellationTokenSource;

            try
            {
                var warmed = await panelManager.WarmupRegisteredPanelAsync(request.PanelKey, cancellationTokenSource.Token);
                if (!warmed)
                {
                    return;
                }

                // Stops before content warmup if cancellation arrived after the panel manager
                // returned.
                cancellationTokenSource.Token.ThrowIfCancellationRequested();

                if (request.WarmContent
                    && panelManager.TryGetRegisteredPanel(request.PanelKey, out var panel)
                    && panel != null)
                {
                    // The true argument includes inactive children. Each is awaited in turn with
                    // the same token.
                    var warmupTargets = panel.GetComponentsInChildren<IPanelWarmup>(true);
                    foreach (var warmupTarget in warmupTargets)
                    {
                        await warmupTarget.WarmupAsync(cancellationTokenSource.Token);
                    }
                }

                Completed.Add(request.PanelKey);
            }
            catch (OperationCanceledException)
            {
                return;
            }
            catch (Exception ex)
            {
                LogFailure(request, ex);
            }
            finally
            {
                // The mapping is removed only if it still points at this source, so a newer source
                // under the same reason stays in place.
                if (RunningReasons.TryGetValue(request.Reason, out var runningCancellationTokenSource)
                    && ReferenceEquals(runningCancellationTokenSource, cancellationTokenSource))
                {
                    RunningReasons.Remove(request.Reason);
                }

                cancellationTokenSource.Dispose();
            }
        }

        private static void RemoveQueuedReason(string reason)
        {
            // Cycles through the queue exactly once over its starting count, re-enqueueing kept
            // entries in order. For example, [A:x, B:y, C:x] cancelled for x leaves [B:y].
            var count = Queue.Count;
            for (var i = 0; i < count; i++)
            {
                var request = Queue.Dequeue();
                if (request.Reason == reason)
                {
                    Queued.Remove(request.PanelKey);
                    continue;
                }

                Queue.Enqueue(request);
            }
        }

        private static bool ShouldLog()
        {
            // Failures are logged only when the loaded asset config has its profiler flag on.
            var loadAssets = ConfigLoadSingleton<LoadAssets>.Current;
            return loadAssets != null && loadAssets.EnableProfiler;
        }

        private static void LogFailure(QueuedWarmup request, Exception ex)
        {
            if (!ShouldLog())
            {
                return;
            }

            Debug.LogWarning($"{LogPrefix} key={request.PanelKey} reason={request.Reason} failed: {ex.Message}");
        }
    }
}
