/*
 * Wraps stages of endless-mode kill handling in a Unity ProfilerMarker, and also in an
 * EndlessCardCountDiagnostics route measurement when diagnostics are enabled. Each Measure* method
 * pairs one fixed marker with one route. Death dispatch can also be wrapped in a disposable scope
 * that takes a known subscriber count. EndlessKillSideEffectBuffer holds per-entity counts for a
 * later batched callback.
 */
using System;
using Unity.Profiling;

namespace DALROVO.POBUtilities
{
    public static class EndlessKillDiagnostics
    {
        private static readonly ProfilerMarker DeathDispatchMarker =
            new ProfilerMarker("POB.Endless.Kill.DeathDispatch");
        private static readonly ProfilerMarker ProgressMarker =
            new ProfilerMarker("POB.Endless.Kill.Progress");
        private static readonly ProfilerMarker BattleMarker =
            new ProfilerMarker("POB.Endless.Kill.Battle");
        private static readonly ProfilerMarker RewardMarker =
            new ProfilerMarker("POB.Endless.Kill.Reward");
        private static readonly ProfilerMarker EntityDisableMarker =
            new ProfilerMarker("POB.Endless.Kill.EntityDisable");
        private static readonly ProfilerMarker UpdateEntityMarker =
            new ProfilerMarker("POB.Endless.Kill.UpdateEntity");
        private static readonly ProfilerMarker SteamFlushMarker =
            new ProfilerMarker("POB.Endless.Kill.SteamFlush");

        /// <summary>
        /// Passing -1 makes the context query the death subscriber count itself.
        /// </summary>
        public static DeathDispatchScope MeasureDeathDispatch(int deathSubscriberCount)
        {
            return new DeathDispatchScope(deathSubscriberCount);
        }

        public static void MeasureDeathDispatch(Action action)
        {
            MeasureDeathDispatch(-1, action);
        }

        public static void MeasureDeathDispatch(int deathSubscriberCount, Action action)
        {
            using var scope = MeasureDeathDispatch(deathSubscriberCount);
            action?.Invoke();
        }

        public static void MeasureProgress(Action action)
        {
            Measure(ProgressMarker, EndlessCardCountDiagnosticRoute.KillProgress, action);
        }

        public static void MeasureBattle(Action action)
        {
            Measure(BattleMarker, EndlessCardCountDiagnosticRoute.KillBattle, action);
        }

        public static void MeasureReward(Action action)
        {
            Measure(RewardMarker, EndlessCardCountDiagnosticRoute.KillReward, action);
        }

        public static void MeasureEntityDisable(Action action)
        {
            Measure(EntityDisableMarker, EndlessCardCountDiagnosticRoute.KillEntityDisable, action);
        }

        public static void MeasureUpdateEntity(Action action)
        {
            Measure(UpdateEntityMarker, EndlessCardCountDiagnosticRoute.KillUpdateEntity, action);
        }

        public static void MeasureSteamFlush(Action action)
        {
            Measure(SteamFlushMarker, EndlessCardCountDiagnosticRoute.KillSteamFlush, action);
        }

        private static void Measure(
            ProfilerMarker marker,
            EndlessCardCountDiagnosticRoute route,
            Action action)
        {
            // The profiler marker is opened first, so it also covers the context capture done
            // inside MeasureRuntimeRoute.
            using var profilerScope = marker.Auto();
            EndlessCardCountDiagnostics.MeasureRuntimeRoute(route, action);
        }

        public struct DeathDispatchScope : IDisposable
        {
            private ProfilerMarker.AutoScope profilerScope;
            private EndlessCardCountDiagnostics.DiagnosticScope diagnosticScope;

            /// <summary>
            /// The context is captured before either scope starts, so its cost falls outside both
            /// the profiler span and the diagnostic timing. When diagnostics are off, the Empty
            /// context and a default (no-op) diagnostic scope are used, while the profiler marker
            /// still runs.
            /// </summary>
            internal DeathDispatchScope(int deathSubscriberCount)
            {
                var diagnosticsEnabled = EndlessCardCountDiagnostics.Enabled;
                var context = diagnosticsEnabled
                    ? EndlessCardCountDiagnostics.CaptureRuntimeContext(deathSubscriberCount)
                    : EndlessCardCountDiagnosticContext.Empty;
                profilerScope = DeathDispatchMarker.Auto();
                diagnosticScope = diagnosticsEnabled
                    ? EndlessCardCountDiagnostics.MeasureScope(
                        EndlessCardCountDiagnosticRoute.DeathDispatch,
                        context)
                    : default;
            }

            /// <summary>
            /// Disposes in the reverse order of creation, recording the diagnostic sample before
            /// the profiler span closes.
            /// </summary>
            public void Dispose()
            {
                diagnosticScope.Dispose();
                profilerScope.Dispose();
            }
        }
    }

    public sealed class EndlessKillSideEffectBuffer
    {
        /// <summary>
        /// One pending count per entity name; queuing the same name again replaces its count.
        /// Queuing ("x", 3) then ("x", 5) flushes x=5 once.
        /// </summary>
        private readonly System.Collections.Generic.Dictionary<string, int> pendingEntityCounts =
            new();

        public void QueueEntityCount(string entity, int count)
        {
            if (string.IsNullOrWhiteSpace(entity))
            {
                return;
            }

            pendingEntityCounts[entity] = count;
        }

        /// <summary>
        /// With no callback, pending counts are kept for a later flush. Clearing happens only after
        /// every callback returns, so an exception leaves all entries pending.
        /// </summary>
        public void Flush(Action<string, int> onEntityCount)
        {
            if (pendingEntityCounts.Count == 0 || onEntityCount == null)
            {
                return;
            }

            foreach (var pair in pendingEntityCounts)
            {
                onEntityCount(pair.Key, pair.Value);
            }

            pendingEntityCounts.Clear();
        }
    }
}
