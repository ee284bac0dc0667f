namespace DALROVO
{
    /// <summary>
    /// Raised once when a run ends. Further triggers in the same run are ignored until ResetForNewRun is called for
    /// the next run, so a run is never counted as finished twice.
    /// </summary>
    public sealed class RunCompletionEvent : BaseEvent<RunCompletionEvent>
    {
        private static bool completed;

        public new static void Trigger()
        {
            if (completed)
                return;
            completed = true;
            BaseEvent<RunCompletionEvent>.Trigger();
        }

        public static void ResetForNewRun()
        {
            completed = false;
        }
    }
}
