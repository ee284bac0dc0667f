/*
 * Immutable snapshots for endless-mode performance diagnostics. A context holds entity and handler
 * counts, with -1 meaning the count was not captured. A sample is one measured route: its timings,
 * its allocated bytes and a flat copy of a context's counts. Contexts are adjusted by With*
 * methods that return copies, and samples are built by EndlessCardCountDiagnostics.
 */
namespace DALROVO.POBUtilities
{
    public readonly struct EndlessCardCountDiagnosticContext
    {
        /// <summary>
        /// Every count is -1, the "not captured" value used when diagnostics are off.
        /// </summary>
        public static readonly EndlessCardCountDiagnosticContext Empty = new(-1, -1, -1, -1, -1, -1);

        public readonly int CardCount;
        public readonly int AbilityHandlerCount;
        public readonly int DeathSubscriberCount;
        public readonly int DeathTriggerListenerCount;
        public readonly int ActiveTweenCount;
        public readonly int ActiveBuffHandlerCount;

        /// <summary>
        /// The last three counts default to -1, so callers that omit them record "unknown" rather
        /// than zero.
        /// </summary>
        public EndlessCardCountDiagnosticContext(
            int cardCount,
            int abilityHandlerCount,
            int deathSubscriberCount,
            int deathTriggerListenerCount = -1,
            int activeTweenCount = -1,
            int activeBuffHandlerCount = -1)
        {
            CardCount = cardCount;
            AbilityHandlerCount = abilityHandlerCount;
            DeathSubscriberCount = deathSubscriberCount;
            DeathTriggerListenerCount = deathTriggerListenerCount;
            ActiveTweenCount = activeTweenCount;
            ActiveBuffHandlerCount = activeBuffHandlerCount;
        }

        /// <summary>
        /// Returns a copy with only the death-trigger listener count replaced. The struct is
        /// readonly, so this is the way to fill in a count after capture.
        /// </summary>
        public EndlessCardCountDiagnosticContext WithDeathTriggerListenerCount(int deathTriggerListenerCount)
        {
            return new EndlessCardCountDiagnosticContext(CardCount, AbilityHandlerCount, DeathSubscriberCount, deathTriggerListenerCount, ActiveTweenCount, ActiveBuffHandlerCount);
        }

        public EndlessCardCountDiagnosticContext WithActiveTweenCount(int activeTweenCount)
        {
            return new EndlessCardCountDiagnosticContext(CardCount, AbilityHandlerCount, DeathSubscriberCount, DeathTriggerListenerCount, activeTweenCount, ActiveBuffHandlerCount);
        }

        public EndlessCardCountDiagnosticContext WithActiveBuffHandlerCount(int activeBuffHandlerCount)
        {
            return new EndlessCardCountDiagnosticContext(CardCount, AbilityHandlerCount, DeathSubscriberCount, DeathTriggerListenerCount, ActiveTweenCount, activeBuffHandlerCount);
        }
    }

    public readonly struct EndlessCardCountDiagnosticSample
    {
        public readonly EndlessCardCountDiagnosticRoute Route;
        public readonly string Detail;
        public readonly double ElapsedMilliseconds;
        /// <summary>
        /// Elapsed time minus the time spent in nested measured scopes; it equals
        /// ElapsedMilliseconds when nothing is nested.
        /// </summary>
        public readonly double SelfElapsedMilliseconds;
        /// <summary>
        /// Bytes allocated on the measuring thread during the span, never negative.
        /// </summary>
        public readonly long AllocatedBytes;
        public readonly int CardCount;
        public readonly int AbilityHandlerCount;
        public readonly int DeathSubscriberCount;
        public readonly int DeathTriggerListenerCount;
        public readonly int ActiveTweenCount;
        public readonly int ActiveBuffHandlerCount;

        /// <summary>
        /// For a sample without nesting data: detail is empty and self time equals total time.
        /// </summary>
        public EndlessCardCountDiagnosticSample(
            EndlessCardCountDiagnosticRoute route,
            double elapsedMilliseconds,
            long allocatedBytes,
            EndlessCardCountDiagnosticContext context)
            : this(route, null, elapsedMilliseconds, elapsedMilliseconds, allocatedBytes, context)
        {
        }

        public EndlessCardCountDiagnosticSample(
            EndlessCardCountDiagnosticRoute route,
            string detail,
            double elapsedMilliseconds,
            double selfElapsedMilliseconds,
            long allocatedBytes,
            EndlessCardCountDiagnosticContext context)
        {
            Route = route;
            // A null detail is stored as empty, so null and "" fall into the same summary group.
            Detail = detail ?? string.Empty;
            ElapsedMilliseconds = elapsedMilliseconds;
            SelfElapsedMilliseconds = selfElapsedMilliseconds;
            AllocatedBytes = allocatedBytes;
            CardCount = context.CardCount;
            AbilityHandlerCount = context.AbilityHandlerCount;
            DeathSubscriberCount = context.DeathSubscriberCount;
            DeathTriggerListenerCount = context.DeathTriggerListenerCount;
            ActiveTweenCount = context.ActiveTweenCount;
            ActiveBuffHandlerCount = context.ActiveBuffHandlerCount;
        }
    }
}
