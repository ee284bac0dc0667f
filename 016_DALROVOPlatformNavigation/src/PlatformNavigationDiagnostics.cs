/*
 * Collects navigation timing and counter statistics into static arrays, but only while a capture
 * is active, and hands out copied snapshots of them. BeginCapture allocates the arrays on first
 * use, optionally zeroes them and turns capture on. Each recording entry point returns early while
 * capture is off, so calls made before the first BeginCapture never touch the unallocated arrays.
 * All updates go through Interlocked, so recorders may run on several threads. Failure tallies
 * form a table of failure source by failure reason, flattened into one array.
 */
using System;
using System.Diagnostics;
using System.Threading;
using Unity.Profiling;
using TelnoLio.Pathfinding2D;

namespace DALROVO.PlatformNavigation
{
    /// <summary>
    /// Holds one metric's sample count and summed elapsed time. The average duration of a sample is
    /// ElapsedTicks divided by SampleCount.
    /// </summary>
    internal readonly struct PlatformNavigationMetricSnapshot
    {
        internal readonly long SampleCount;
        internal readonly long ElapsedTicks;

        internal double ElapsedMilliseconds
        {
            // Ticks are Stopwatch ticks, so they are divided by Stopwatch.Frequency. With a
            // frequency of 10,000,000 per second, 25,000 ticks gives 25,000 × 1000 / 10,000,000 =
            // 2.5 ms.
            get { return ElapsedTicks * 1000.0 / Stopwatch.Frequency; }
        }

        internal PlatformNavigationMetricSnapshot(long sampleCount, long elapsedTicks)
        {
            SampleCount = sampleCount;
            ElapsedTicks = elapsedTicks;
        }
    }

    /// <summary>
    /// Capture passes in freshly copied arrays, so later recording or a Reset leaves an existing
    /// snapshot unchanged. Lookups go through the diagnostics index helpers, so an out-of-range
    /// kind throws ArgumentOutOfRangeException instead of reading a wrong slot.
    /// </summary>
    internal sealed class PlatformNavigationDiagnosticsSnapshot
    {
        private readonly long[] metricSampleCounts;
        private readonly long[] metricElapsedTicks;
        private readonly long[] counters;
        private readonly long[] failureCounts;

        internal PlatformNavigationDiagnosticsSnapshot(
            long[] metricSampleCounts,
            long[] metricElapsedTicks,
            long[] counters,
            long[] failureCounts)
        {
            this.metricSampleCounts = metricSampleCounts;
            this.metricElapsedTicks = metricElapsedTicks;
            this.counters = counters;
            this.failureCounts = failureCounts;
        }

        internal PlatformNavigationMetricSnapshot GetMetric(PlatformNavigationMetricKind kind)
        {
            var index = PlatformNavigationDiagnostics.GetMetricIndex(kind);
            return new PlatformNavigationMetricSnapshot(
                metricSampleCounts[index],
                metricElapsedTicks[index]);
        }

        internal long GetCounter(PlatformNavigationCounterKind kind)
        {
            return counters[PlatformNavigationDiagnostics.GetCounterIndex(kind)];
        }

        internal long GetFailureCount(
            PlatformNavigationFailureSource source,
            PlatformPathFailureReason reason)
        {
            // The flattened index depends on the static failureReasonCount, which Capture sets
            // through EnsureInitialized before it builds any snapshot.
            return failureCounts[PlatformNavigationDiagnostics.GetFailureIndex(source, reason)];
        }
    }

    internal static class PlatformNavigationDiagnostics
    {
        /// <summary>
        /// MetricCount matches the eleven profiler markers registered in EnsureInitialized, so
        /// metric kind values must lie in 0 to 10. Several recorders index counters by casting the
        /// kind to int without GetCounterIndex, so every counter kind they use must be below
        /// CounterCount.
        /// </summary>
        private const int MetricCount = 11;
        private const int CounterCount = 45;
        /// <summary>
        /// The four failure sources are the rows of the flattened failureCounts table.
        /// </summary>
        private const int FailureSourceCount = 4;

        private static long[] metricSampleCounts;
        private static long[] metricElapsedTicks;
        private static long[] counters;
        private static long[] failureCounts;
        private static ProfilerMarker[] metricMarkers;
        /// <summary>
        /// Gives the width of each failure-source row. It stays 0 until EnsureInitialized runs, and
        /// while it is 0, GetFailureIndex rejects every reason.
        /// </summary>
        private static int failureReasonCount;
        /// <summary>
        /// Holds 1 while capturing and 0 otherwise. It is always written and read through Volatile.
        /// </summary>
        private static int captureEnabled;

        internal static bool IsCapturing => Volatile.Read(ref captureEnabled) != 0;

        internal static void BeginCapture(bool reset = true)
        {
            // Capture is switched off during the reset so that recorders starting meanwhile return
            // early instead of adding to values being zeroed. It is switched on only after the
            // arrays are ready.
            Volatile.Write(ref captureEnabled, 0);
            EnsureInitialized();
            // With reset false, the totals from an earlier capture keep accumulating.
            if (reset)
            {
                ResetInitializedValues();
            }

            Volatile.Write(ref captureEnabled, 1);
        }

        internal static PlatformNavigationDiagnosticsSnapshot EndCapture()
        {
            // Recorders stop after this point. A MeasurementScope opened during the capture still
            // adds its time when disposed, because Dispose does not check the flag.
            Volatile.Write(ref captureEnabled, 0);
            return Capture();
        }

        /// <summary>
        /// Without a kind the scope times the whole graph build.
        /// </summary>
        internal static MeasurementScope Measure() => Measure(PlatformNavigationMetricKind.TotalGraphBuild);

        /// <summary>
        /// When not capturing, this returns a default scope whose Dispose does nothing, so callers
        /// can wrap code in using whether or not a capture is running.
        /// </summary>
        internal static MeasurementScope Measure(PlatformNavigationMetricKind kind)
        {
            if (!IsCapturing)
            {
                return default;
            }

            return new MeasurementScope(GetMetricIndex(kind));
        }

        internal static void Increment(PlatformNavigationCounterKind kind)
        {
            if (!IsCapturing)
            {
                return;
            }

            Interlocked.Increment(ref counters[GetCounterIndex(kind)]);
        }

        internal static void Add(PlatformNavigationCounterKind kind, long value)
        {
            // A zero value is skipped. A negative value is added as given and lowers the counter.
            if (!IsCapturing || value == 0)
            {
                return;
            }

            Interlocked.Add(ref counters[GetCounterIndex(kind)], value);
        }

        internal static void RecordPathRequestSubmitted(PlatformNavigationPathRequestKind requestKind)
        {
            if (!IsCapturing)
            {
                return;
            }

            // Any request kind other than Agent is counted as an auto-pilot request.
            var counter = requestKind == PlatformNavigationPathRequestKind.Agent
                ? PlatformNavigationCounterKind.AgentRequestSubmitted
                : PlatformNavigationCounterKind.AutoPilotPathRequestSubmitted;
            Interlocked.Increment(ref counters[(int)counter]);
        }

        internal static void RecordPathResult(
            PlatformNavigationPathRequestKind requestKind,
            PlatformPathResult result)
        {
            if (!IsCapturing)
            {
                return;
            }

            // The counters and failure row are picked per request kind, so the tally logic below
            // serves agent and auto-pilot results alike.
            PlatformNavigationCounterKind started;
            PlatformNavigationCounterKind success;
            PlatformNavigationCounterKind partial;
            PlatformNavigationCounterKind failure;
            PlatformNavigationFailureSource source;

            if (requestKind == PlatformNavigationPathRequestKind.Agent)
            {
                started = PlatformNavigationCounterKind.AgentRequestStarted;
                success = PlatformNavigationCounterKind.AgentRequestSucceeded;
                partial = PlatformNavigationCounterKind.AgentRequestPartial;
                failure = PlatformNavigationCounterKind.AgentRequestFailed;
                source = PlatformNavigationFailureSource.Agent;
            }
            else
            {
                started = PlatformNavigationCounterKind.AutoPilotPathRequestStarted;
                success = PlatformNavigationCounterKind.AutoPilotPathRequestSucceeded;
                partial = PlatformNavigationCounterKind.AutoPilotPathRequestPartial;
                failure = PlatformNavigationCounterKind.AutoPilotPathRequestFailed;
                source = PlatformNavigationFailureSource.AutoPilotPath;
            }

            // Started is counted separately from the outcome. One result can therefore count as
            // started and also as a success, partial or failure.
            if (result.RequestStarted)
            {
                Interlocked.Increment(ref counters[(int)started]);
            }

            // Exactly one of success, partial or failure is incremented per result. Success is
            // tested first, so CompletionKind is only consulted for unsuccessful results.
            if (result.Success)
            {
                Interlocked.Increment(ref counters[(int)success]);
            }
            else if (result.CompletionKind == PlatformPathCompletionKind.Partial)
            {
                Interlocked.Increment(ref counters[(int)partial]);
            }
            else
            {
                Interlocked.Increment(ref counters[(int)failure]);
            }

            // The reason tally does not depend on the outcome branch, so a result with Success set
            // and a reason other than None still counts that reason.
            if (result.FailureReason != PlatformPathFailureReason.None)
            {
                var failureIndex = GetFailureIndex(source, result.FailureReason);
                Interlocked.Increment(ref failureCounts[failureIndex]);
            }
        }

        internal static void RecordRouteAttemptStarted()
        {
            if (!IsCapturing)
            {
                return;
            }

            Interlocked.Increment(ref counters[(int)PlatformNavigationCounterKind.AutoPilotRouteAttempted]);
        }

        /// <summary>
        /// Classifies the outcome the same way as RecordPathResult and tallies failure reasons in
        /// the AutoPilotRouteAttempt row.
        /// </summary>
        internal static void RecordRouteAttemptResult(PlatformRouteQueryResult result)
        {
            if (!IsCapturing)
            {
                return;
            }

            if (result.Success)
            {
                Interlocked.Increment(ref counters[(int)PlatformNavigationCounterKind.AutoPilotRouteAttemptSucceeded]);
            }
            else if (result.CompletionKind == PlatformPathCompletionKind.Partial)
            {
                Interlocked.Increment(ref counters[(int)PlatformNavigationCounterKind.AutoPilotRouteAttemptPartial]);
            }
            else
            {
                Interlocked.Increment(ref counters[(int)PlatformNavigationCounterKind.AutoPilotRouteAttemptFailed]);
            }

            if (result.FailureReason != PlatformPathFailureReason.None)
            {
                Interlocked.Increment(ref failureCounts[GetFailureIndex(PlatformNavigationFailureSource.AutoPilotRouteAttempt, result.FailureReason)]);
            }
        }

        internal static void RecordBackendRouteEvaluationStarted()
        {
            if (!IsCapturing)
            {
                return;
            }

            Interlocked.Increment(ref counters[(int)PlatformNavigationCounterKind.AutoPilotBackendRouteEvaluationStarted]);
        }

        /// <summary>
        /// Classifies the outcome the same way, with failure reasons tallied in the
        /// AutoPilotRouteBackend row.
        /// </summary>
        internal static void RecordBackendRouteEvaluationResult(PlatformRouteQueryResult result)
        {
            if (!IsCapturing)
            {
                return;
            }

            if (result.Success)
            {
                Interlocked.Increment(ref counters[(int)PlatformNavigationCounterKind.AutoPilotBackendRouteEvaluationSucceeded]);
            }
            else if (result.CompletionKind == PlatformPathCompletionKind.Partial)
            {
                Interlocked.Increment(ref counters[(int)PlatformNavigationCounterKind.AutoPilotBackendRouteEvaluationPartial]);
            }
            else
            {
                Interlocked.Increment(ref counters[(int)PlatformNavigationCounterKind.AutoPilotBackendRouteEvaluationFailed]);
            }

            if (result.FailureReason != PlatformPathFailureReason.None)
            {
                Interlocked.Increment(ref failureCounts[GetFailureIndex(PlatformNavigationFailureSource.AutoPilotRouteBackend, result.FailureReason)]);
            }
        }

        internal static void RecordGraphAttempt(bool playerProfile, bool isRetry)
        {
            if (!IsCapturing)
            {
                return;
            }

            var attempt = playerProfile
                ? PlatformNavigationCounterKind.PlayerGraphBuildAttempts
                : PlatformNavigationCounterKind.SharedGraphBuildAttempts;
            Interlocked.Increment(ref counters[(int)attempt]);

            // A retry also increments the attempt counter, so attempt totals include retries.
            if (!isRetry)
            {
                return;
            }

            var retry = playerProfile
                ? PlatformNavigationCounterKind.PlayerGraphBuildRetries
                : PlatformNavigationCounterKind.SharedGraphBuildRetries;
            Interlocked.Increment(ref counters[(int)retry]);
        }

        internal static void RecordGraphCompleted(
            bool playerProfile,
            int nodeCount,
            int linkCount,
            bool missingJumpLinkCalculator)
        {
            if (!IsCapturing)
            {
                return;
            }

            if (playerProfile)
            {
                // The latest node and link counters are overwritten with this build's values
                // rather than summed.
                Interlocked.Exchange(ref counters[(int)PlatformNavigationCounterKind.PlayerGraphLatestNodes], nodeCount);
                Interlocked.Exchange(ref counters[(int)PlatformNavigationCounterKind.PlayerGraphLatestLinks], linkCount);
                RecordGraphCompletion(
                    nodeCount,
                    missingJumpLinkCalculator,
                    PlatformNavigationCounterKind.PlayerGraphBuildSucceeded,
                    PlatformNavigationCounterKind.PlayerGraphBuildFailed,
                    PlatformNavigationCounterKind.PlayerGraphBuildEmpty,
                    PlatformNavigationCounterKind.PlayerGraphBuildMissingJumpCalculator);
                return;
            }

            Interlocked.Exchange(ref counters[(int)PlatformNavigationCounterKind.SharedGraphLatestNodes], nodeCount);
            Interlocked.Exchange(ref counters[(int)PlatformNavigationCounterKind.SharedGraphLatestLinks], linkCount);
            RecordGraphCompletion(
                nodeCount,
                missingJumpLinkCalculator,
                PlatformNavigationCounterKind.SharedGraphBuildSucceeded,
                PlatformNavigationCounterKind.SharedGraphBuildFailed,
                PlatformNavigationCounterKind.SharedGraphBuildEmpty,
                PlatformNavigationCounterKind.SharedGraphBuildMissingJumpCalculator);
        }

        internal static void RecordGraphFaulted(bool playerProfile)
        {
            if (!IsCapturing)
            {
                return;
            }

            // A fault increments both the faulted and the failed counter, so failed totals include
            // faults.
            var faulted = playerProfile
                ? PlatformNavigationCounterKind.PlayerGraphBuildFaulted
                : PlatformNavigationCounterKind.SharedGraphBuildFaulted;
            var failed = playerProfile
                ? PlatformNavigationCounterKind.PlayerGraphBuildFailed
                : PlatformNavigationCounterKind.SharedGraphBuildFailed;

            Interlocked.Increment(ref counters[(int)faulted]);
            Interlocked.Increment(ref counters[(int)failed]);
        }

        internal static PlatformNavigationDiagnosticsSnapshot Capture()
        {
            // Initializing first means a snapshot taken before any capture holds zeros instead of
            // failing on null arrays. Values are read one at a time, so concurrent updates can
            // land between reads and the snapshot is not a single instant.
            EnsureInitialized();
            return new PlatformNavigationDiagnosticsSnapshot(
                CaptureValues(metricSampleCounts),
                CaptureValues(metricElapsedTicks),
                CaptureValues(counters),
                CaptureValues(failureCounts));
        }

        internal static void Reset()
        {
            // Unlike BeginCapture, Reset leaves the capture flag as it is, so recording can
            // continue while values are being zeroed.
            EnsureInitialized();
            ResetInitializedValues();
        }

        internal static int GetMetricIndex(PlatformNavigationMetricKind kind)
        {
            var index = (int)kind;
            // Casting to uint turns negative values into huge ones, so -1 becomes 4,294,967,295. A
            // single comparison therefore rejects both negative and too-large kinds.
            if ((uint)index >= MetricCount)
            {
                throw new ArgumentOutOfRangeException(nameof(kind), kind, null);
            }

            return index;
        }

        internal static int GetCounterIndex(PlatformNavigationCounterKind kind)
        {
            var index = (int)kind;
            if ((uint)index >= CounterCount)
            {
                throw new ArgumentOutOfRangeException(nameof(kind), kind, null);
            }

            return index;
        }

        internal static int GetFailureIndex(
            PlatformNavigationFailureSource source,
            PlatformPathFailureReason reason)
        {
            var sourceIndex = (int)source;
            var reasonIndex = (int)reason;

            if ((uint)sourceIndex >= FailureSourceCount)
            {
                throw new ArgumentOutOfRangeException(nameof(source), source, null);
            }

            if ((uint)reasonIndex >= (uint)failureReasonCount)
            {
                throw new ArgumentOutOfRangeException(nameof(reason), reason, null);
            }

            // Uses a row-major layout: the source picks a row of width failureReasonCount and the
            // reason picks the column. With 6 reason slots, source 2 and reason 3 give 2 × 6 + 3 =
            // 15.
            return sourceIndex * failureReasonCount + reasonIndex;
        }

        private static void EnsureInitialized()
        {
            // metricSampleCounts doubles as the initialized marker. The arrays are allocated once,
            // and later resets only zero them.
            if (metricSampleCounts != null)
            {
                return;
            }

            // The reason count must be known before failureCounts is sized, since that table holds
            // FailureSourceCount times that many slots.
            failureReasonCount = GetFailureReasonSlotCount();
            metricSampleCounts = new long[MetricCount];
            metricElapsedTicks = new long[MetricCount];
            counters = new long[CounterCount];
            failureCounts = new long[FailureSourceCount * failureReasonCount];

            // Creates one Unity profiler marker per metric kind, stored at that kind's index.
            metricMarkers = new ProfilerMarker[MetricCount];
            metricMarkers[(int)PlatformNavigationMetricKind.TotalGraphBuild] = new ProfilerMarker("DALROVO.Navigation.TotalGraphBuild");
            metricMarkers[(int)PlatformNavigationMetricKind.SharedGraphBuild] = new ProfilerMarker("DALROVO.Navigation.SharedGraphBuild");
            metricMarkers[(int)PlatformNavigationMetricKind.PlayerGraphBuild] = new ProfilerMarker("DALROVO.Navigation.PlayerGraphBuild");
            metricMarkers[(int)PlatformNavigationMetricKind.AgentUpdate] = new ProfilerMarker("DALROVO.Navigation.AgentUpdate");
            metricMarkers[(int)PlatformNavigationMetricKind.AgentPathRequest] = new ProfilerMarker("DALROVO.Navigation.AgentPathRequest");
            metricMarkers[(int)PlatformNavigationMetricKind.AutoPilotRouteEvaluation] = new ProfilerMarker("DALROVO.Navigation.AutoPilotRouteEvaluation");
            metricMarkers[(int)PlatformNavigationMetricKind.AutoPilotPathRequest] = new ProfilerMarker("DALROVO.Navigation.AutoPilotPathRequest");
            metricMarkers[(int)PlatformNavigationMetricKind.ProbeDirectObstruction] = new ProfilerMarker("DALROVO.Navigation.ProbeDirectObstruction");
            metricMarkers[(int)PlatformNavigationMetricKind.ProbePlatformAbove] = new ProfilerMarker("DALROVO.Navigation.ProbePlatformAbove");
            metricMarkers[(int)PlatformNavigationMetricKind.ProbeSolidObstruction] = new ProfilerMarker("DALROVO.Navigation.ProbeSolidObstruction");
            metricMarkers[(int)PlatformNavigationMetricKind.ProbeEdgeScan] = new ProfilerMarker("DALROVO.Navigation.ProbeEdgeScan");
        }

        /// <summary>
        /// Returns the largest enum value plus one, so reason values can index slots directly. With
        /// values 0, 1, 2 and 5 it returns 6, and slots 3 and 4 stay unused. A negative value could
        /// have no slot, so it throws.
        /// </summary>
        private static int GetFailureReasonSlotCount()
        {
            var maximumValue = 0;
            var reasons = Enum.GetValues(typeof(PlatformPathFailureReason));
            for (var index = 0; index < reasons.Length; index++)
            {
                var reason = (PlatformPathFailureReason)reasons.GetValue(index);
                var value = (int)reason;
                if (value < 0)
                {
                    throw new InvalidOperationException("PlatformPathFailureReason cannot contain negative values.");
                }

                if (value > maximumValue)
                {
                    maximumValue = value;
                }
            }

            return maximumValue + 1;
        }

        private static void RecordGraphCompletion(
            int nodeCount,
            bool missingJumpLinkCalculator,
            PlatformNavigationCounterKind succeeded,
            PlatformNavigationCounterKind failed,
            PlatformNavigationCounterKind empty,
            PlatformNavigationCounterKind missingCalculator)
        {
            // A build counts as a success only with at least one node and a jump link calculator.
            // Otherwise it counts as failed, plus each cause that applies: zero nodes and a
            // missing calculator together increment three counters.
            if (nodeCount > 0 && !missingJumpLinkCalculator)
            {
                Interlocked.Increment(ref counters[(int)succeeded]);
                return;
            }

            Interlocked.Increment(ref counters[(int)failed]);
            if (nodeCount <= 0)
            {
                Interlocked.Increment(ref counters[(int)empty]);
            }

            if (missingJumpLinkCalculator)
            {
                Interlocked.Increment(ref counters[(int)missingCalculator]);
            }
        }

        /// <summary>
        /// Count and tick total are kept apart so an average can be derived. They are two separate
        /// atomic updates, so a concurrent Capture may see one without the other.
        /// </summary>
        private static void RecordMeasurement(int metricIndex, long elapsedTicks)
        {
            Interlocked.Increment(ref metricSampleCounts[metricIndex]);
            Interlocked.Add(ref metricElapsedTicks[metricIndex], elapsedTicks);
        }

        private static long[] CaptureValues(long[] source)
        {
            var result = new long[source.Length];
            for (var index = 0; index < source.Length; index++)
            {
                result[index] = Interlocked.Read(ref source[index]);
            }

            return result;
        }

        private static void ResetInitializedValues()
        {
            ResetValues(metricSampleCounts);
            ResetValues(metricElapsedTicks);
            ResetValues(counters);
            ResetValues(failureCounts);
        }

        private static void ResetValues(long[] values)
        {
            for (var index = 0; index < values.Length; index++)
            {
                Interlocked.Exchange(ref values[index], 0);
            }
        }

        /// <summary>
        /// Records the Stopwatch ticks between construction and Dispose for one metric. The metric
        /// index is stored plus one, so slot 0 in a default scope means no metric; TotalGraphBuild
        /// at index 0 is stored as slot 1.
        /// </summary>
        internal struct MeasurementScope : IDisposable
        {
            private readonly long startedAt;
            private int metricSlot;

            internal MeasurementScope(int metricIndex)
            {
                metricSlot = metricIndex + 1;
                startedAt = Stopwatch.GetTimestamp();
            }

            public void Dispose()
            {
                if (metricSlot == 0)
                {
                    return;
                }

                // Clearing the slot atomically makes a second Dispose of the same scope value
                // record nothing. A copy of the struct carries its own slot and would record
                // again.
                var completedSlot = Interlocked.Exchange(ref metricSlot, 0);
                if (completedSlot == 0)
                {
                    return;
                }

                var metricIndex = completedSlot - 1;
                var elapsed = Stopwatch.GetTimestamp() - startedAt;
                PlatformNavigationDiagnostics.RecordMeasurement(metricIndex, elapsed);
            }
        }
    }
}
