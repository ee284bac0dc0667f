/*
 * Collects timing and allocation samples for named routes into a capped, shared list and builds a
 * text summary from them. Measurements come from Measure, MeasureRuntimeRoute or a disposable
 * DiagnosticScope. Each pushes a zero entry onto a per-thread stack before starting, and Record
 * pops it on finish, which lets nested measurements split total time from self time. When Enabled
 * is false, the wrapped work simply runs and nothing is recorded or pushed. RecordRuntimeEvent
 * adds zero-duration marker samples outside this stack.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;

namespace DALROVO.POBUtilities
{
    public static class EndlessCardCountDiagnostics
    {
        /// <summary>
        /// Used as the initial list capacity and as the default cap.
        /// </summary>
        private const int DefaultMaxSamples = 2048;

        /// <summary>
        /// Ordered oldest to newest; TrimSamples removes from the front.
        /// </summary>
        private static readonly List<EndlessCardCountDiagnosticSample> samples =
            new List<EndlessCardCountDiagnosticSample>(DefaultMaxSamples);

        /// <summary>
        /// One entry per open measurement on this thread, holding the summed elapsed time of its
        /// nested measurements. It is created lazily with ??= because a field initializer on a
        /// thread-static field would run only on one thread.
        /// </summary>
        [ThreadStatic] private static Stack<double> childElapsedStack;

        public static bool Enabled { get; set; }

        /// <summary>
        /// Values below 1 are treated as 1 when trimming.
        /// </summary>
        public static int MaxSamples { get; set; } = DefaultMaxSamples;

        /// <summary>
        /// Exposes the live list, so its contents change as samples are added or trimmed.
        /// </summary>
        public static IReadOnlyList<EndlessCardCountDiagnosticSample> Samples => samples;

        public static void Clear()
        {
            samples.Clear();
        }

        /// <summary>
        /// Dispose the returned scope, for example with using, to record the sample. Whether
        /// recording happens is decided when the scope is created.
        /// </summary>
        public static DiagnosticScope MeasureScope(
            EndlessCardCountDiagnosticRoute route,
            EndlessCardCountDiagnosticContext context)
        {
            return new DiagnosticScope(route, null, context);
        }

        public static DiagnosticScope MeasureScope(
            EndlessCardCountDiagnosticRoute route,
            string detail,
            EndlessCardCountDiagnosticContext context)
        {
            return new DiagnosticScope(route, detail, context);
        }

        public static void Measure(
            EndlessCardCountDiagnosticRoute route,
            EndlessCardCountDiagnosticContext context,
            Action action)
        {
            Measure(route, null, context, action);
        }

        public static void Measure(
            EndlessCardCountDiagnosticRoute route,
            string detail,
            EndlessCardCountDiagnosticContext context,
            Action action)
        {
            if (!Enabled)
            {
                action?.Invoke();
                return;
            }

            // The stack entry is pushed before the allocation and time readings, so creating the
            // stack is not counted in this sample.
            childElapsedStack ??= new Stack<double>();
            childElapsedStack.Push(0);
            var allocatedBefore = GetAllocatedBytes();
            var startedAt = Stopwatch.GetTimestamp();
            try
            {
                action?.Invoke();
            }
            finally
            {
                // In finally, so a throwing action is still recorded and its stack entry popped
                // before the exception propagates.
                Record(route, detail, context, startedAt, allocatedBefore);
            }
        }

        public static T Measure<T>(
            EndlessCardCountDiagnosticRoute route,
            EndlessCardCountDiagnosticContext context,
            Func<T> func)
        {
            return Measure(route, null, context, func);
        }

        public static T Measure<T>(
            EndlessCardCountDiagnosticRoute route,
            string detail,
            EndlessCardCountDiagnosticContext context,
            Func<T> func)
        {
            if (!Enabled)
            {
                // A null func gives default(T), both here and when enabled.
                return func != null ? func() : default;
            }

            childElapsedStack ??= new Stack<double>();
            childElapsedStack.Push(0);
            var allocatedBefore = GetAllocatedBytes();
            var startedAt = Stopwatch.GetTimestamp();
            try
            {
                return func != null ? func() : default;
            }
            finally
            {
                Record(route, detail, context, startedAt, allocatedBefore);
            }
        }

        public static void MeasureRuntimeRoute(EndlessCardCountDiagnosticRoute route, Action action)
        {
            if (!Enabled)
            {
                action?.Invoke();
                return;
            }

            // Context is captured only when enabled, because capturing walks every active entity.
            // It is captured before timing starts, so its cost is outside the measured span.
            Measure(route, CaptureRuntimeContext(), action);
        }

        public static void MeasureRuntimeRoute(
            EndlessCardCountDiagnosticRoute route,
            string detail,
            Action action)
        {
            if (!Enabled)
            {
                action?.Invoke();
                return;
            }

            Measure(route, detail, CaptureRuntimeContext(), action);
        }

        public static T MeasureRuntimeRoute<T>(EndlessCardCountDiagnosticRoute route, Func<T> func)
        {
            if (!Enabled)
            {
                return func != null ? func() : default;
            }

            return Measure(route, CaptureRuntimeContext(), func);
        }

        public static T MeasureRuntimeRoute<T>(
            EndlessCardCountDiagnosticRoute route,
            string detail,
            Func<T> func)
        {
            if (!Enabled)
            {
                return func != null ? func() : default;
            }

            return Measure(route, detail, CaptureRuntimeContext(), func);
        }

        /// <summary>
        /// Adds a marker sample with zero time and zero allocation. It leaves the child stack
        /// alone, so it does not change any enclosing scope's self time.
        /// </summary>
        public static void RecordRuntimeEvent(EndlessCardCountDiagnosticRoute route, string detail)
        {
            if (!Enabled)
            {
                return;
            }

            samples.Add(new EndlessCardCountDiagnosticSample(
                route,
                detail,
                elapsedMilliseconds: 0,
                selfElapsedMilliseconds: 0,
                allocatedBytes: 0,
                CaptureRuntimeContext()));
            TrimSamples();
        }

        /// <summary>
        /// Card and ability counts stay -1 when the player, core, inventory component or card
        /// inventory is missing. A negative deathSubscriberCount means "query it now". The
        /// death-trigger listener count is always left at -1 here; callers set it with
        /// WithDeathTriggerListenerCount.
        /// </summary>
        public static EndlessCardCountDiagnosticContext CaptureRuntimeContext(int deathSubscriberCount = -1)
        {
            var cardCount = -1;
            var abilityHandlerCount = -1;

            var inventory = PersistentSingleton<Player>.Instance?.Core?
                .GetCoreComponent<CoreSystem.PlayerInventory>()?.CardInventory;
            if (inventory != null)
            {
                cardCount = inventory.TotalCards;
                abilityHandlerCount = CountAbilityHandlers(inventory);
            }

            if (deathSubscriberCount < 0)
            {
                deathSubscriberCount = CoreSystem.Death.DebugGetOnDeathSubscriberCount();
            }

            return new EndlessCardCountDiagnosticContext(
                cardCount,
                abilityHandlerCount,
                deathSubscriberCount,
                activeTweenCount: CaptureActiveTweenCount(),
                activeBuffHandlerCount: CountActiveBuffHandlers());
        }

        /// <summary>
        /// Any exception from DOTween gives -1, so diagnostics never break the caller.
        /// </summary>
        private static int CaptureActiveTweenCount()
        {
            try
            {
                return DG.Tweening.DOTween.TotalActiveTweens();
            }
            catch
            {
                return -1;
            }
        }

        /// <summary>
        /// Sums ActiveBuffHandlerCount over every active core, skipping null groups, null sets and
        /// null cores. Cores without a BuffReceiver add nothing.
        /// </summary>
        private static int CountActiveBuffHandlers()
        {
            var count = 0;
            foreach (var byEntityType in CoreSystem.CoreManager.ActiveEntities.Values)
            {
                if (byEntityType == null)
                {
                    continue;
                }

                foreach (var coreSet in byEntityType.Values)
                {
                    if (coreSet == null)
                    {
                        continue;
                    }

                    foreach (var core in coreSet)
                    {
                        if (core == null)
                        {
                            continue;
                        }

                        var receiver = core.GetCoreComponent<CoreSystem.BuffReceiver>();
                        if (receiver != null)
                        {
                            count += receiver.ActiveBuffHandlerCount;
                        }
                    }
                }
            }

            return count;
        }

        /// <summary>
        /// Returns -1 when the inventory or its ability map is null, which keeps "unknown" apart
        /// from zero. Null per-ability lists count as 0, so lists of 3, 2 and null give 5.
        /// </summary>
        public static int CountAbilityHandlers(CoreSystem.InventoryBase inventory)
        {
            if (inventory?.AbilityData == null)
            {
                return -1;
            }

            var count = 0;
            foreach (var perAbility in inventory.AbilityData.Values)
            {
                count += perAbility?.Count ?? 0;
            }

            return count;
        }

        /// <summary>
        /// Starts with a snapshot line from a fresh context. Then it writes one line per distinct
        /// (route, detail) pair, ordered by route name and then detail. Each line gives the
        /// averages and maxima of total and self time, the largest allocation, and the counts from
        /// the group's most recent sample. With no samples, it ends after "samples=0".
        /// </summary>
        public static string BuildSummary()
        {
            var builder = new StringBuilder();
            var context = CaptureRuntimeContext();
            builder.AppendLine("[EndlessCardPerf] Snapshot");
            builder.AppendLine(
                $"cards={context.CardCount}, abilityHandlers={context.AbilityHandlerCount}, " +
                $"deathSubs={context.DeathSubscriberCount}, deathTriggerListeners={context.DeathTriggerListenerCount}, " +
                $"tweens={context.ActiveTweenCount}, buffHandlers={context.ActiveBuffHandlerCount}");

            if (samples.Count == 0)
            {
                builder.AppendLine("samples=0");
                return builder.ToString();
            }

            foreach (var group in samples.GroupBy(sample => (sample.Route, sample.Detail))
                                         .OrderBy(group => group.Key.Route.ToString())
                                         .ThenBy(group => group.Key.Detail))
            {
                var count = group.Count();
                var average = group.Average(sample => sample.ElapsedMilliseconds);
                var max = group.Max(sample => sample.ElapsedMilliseconds);
                var selfAverage = group.Average(sample => sample.SelfElapsedMilliseconds);
                var selfMax = group.Max(sample => sample.SelfElapsedMilliseconds);
                var maxAllocated = group.Max(sample => sample.AllocatedBytes);
                var latest = group.Last();
                // Detail "" gives the bare route name; detail "boss" on KillBattle gives
                // "KillBattle[boss]".
                var routeName = string.IsNullOrEmpty(group.Key.Detail)
                    ? group.Key.Route.ToString()
                    : $"{group.Key.Route}[{group.Key.Detail}]";
                builder.AppendLine(
                    $"{routeName}: samples={count}, avgMs={average:F3}, maxMs={max:F3}, " +
                    $"selfAvgMs={selfAverage:F3}, selfMaxMs={selfMax:F3}, " +
                    $"maxAlloc={maxAllocated}, cards={latest.CardCount}, " +
                    $"abilityHandlers={latest.AbilityHandlerCount}, " +
                    $"deathSubs={latest.DeathSubscriberCount}, deathTriggerListeners={latest.DeathTriggerListenerCount}, " +
                    $"tweens={latest.ActiveTweenCount}, buffHandlers={latest.ActiveBuffHandlerCount}");
            }

            return builder.ToString();
        }

        private static void Record(
            EndlessCardCountDiagnosticRoute route,
            string detail,
            EndlessCardCountDiagnosticContext context,
            long startedTicks,
            long allocatedBefore)
        {
            // Converts stopwatch ticks to milliseconds; for example, 25,000 ticks at a frequency
            // of 10,000,000 gives 2.5 ms.
            var elapsedMilliseconds = (Stopwatch.GetTimestamp() - startedTicks) * 1000.0 /
                                      Stopwatch.Frequency;
            // Clamped so the byte count is never negative.
            var allocatedBytes = Math.Max(0, GetAllocatedBytes() - allocatedBefore);
            var selfElapsedMilliseconds = elapsedMilliseconds;
            var childStack = childElapsedStack;
            // Pops this scope's child total for its self time, then adds its full elapsed time to
            // the parent's entry. DiagnosticScope and Measure each push their own entry before
            // their start readings.
            if (childStack != null && childStack.Count > 0)
            {
                var childElapsedMilliseconds = childStack.Pop();
                // Example: a 10 ms scope whose nested scopes reported 7 ms gets 3 ms of self time.
                // The max keeps rounding from producing a negative value.
                selfElapsedMilliseconds = Math.Max(0, elapsedMilliseconds - childElapsedMilliseconds);
                if (childStack.Count > 0)
                {
                    childStack.Push(childStack.Pop() + elapsedMilliseconds);
                }
            }

            samples.Add(new EndlessCardCountDiagnosticSample(
                route,
                detail,
                elapsedMilliseconds,
                selfElapsedMilliseconds,
                allocatedBytes,
                context));
            TrimSamples();
        }

        /// <summary>
        /// Records on Dispose like Measure, without needing a delegate. default(DiagnosticScope)
        /// has enabled false, so disposing it does nothing, and a disabled scope never touches the
        /// stack.
        /// </summary>
        public readonly struct DiagnosticScope : IDisposable
        {
            private readonly bool enabled;
            private readonly EndlessCardCountDiagnosticRoute route;
            private readonly string detail;
            private readonly EndlessCardCountDiagnosticContext context;
            private readonly long startTicks;
            private readonly long startAlloc;

            internal DiagnosticScope(
                EndlessCardCountDiagnosticRoute route,
                string detail,
                EndlessCardCountDiagnosticContext context)
            {
                // Enabled is captured once, so the push here and the pop in Dispose stay paired
                // even if Enabled changes in between.
                enabled = Enabled;
                this.route = route;
                this.detail = detail;
                this.context = context;
                if (!enabled)
                {
                    startAlloc = 0;
                    startTicks = 0;
                    return;
                }

                childElapsedStack ??= new Stack<double>();
                childElapsedStack.Push(0);
                startAlloc = GetAllocatedBytes();
                startTicks = Stopwatch.GetTimestamp();
            }

            public void Dispose()
            {
                if (enabled)
                {
                    Record(route, detail, context, startTicks, startAlloc);
                }
            }
        }

        /// <summary>
        /// Drops the oldest samples until the count fits. For example, MaxSamples 0 keeps 1 sample.
        /// </summary>
        private static void TrimSamples()
        {
            var limit = Math.Max(1, MaxSamples);
            while (samples.Count > limit)
            {
                samples.RemoveAt(0);
            }
        }

        private static long GetAllocatedBytes()
        {
            // Counts only the calling thread's allocations, so work done on other threads during a
            // span is not included.
            return GC.GetAllocatedBytesForCurrentThread();
        }
    }
}
