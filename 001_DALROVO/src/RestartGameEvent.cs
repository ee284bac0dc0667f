namespace DALROVO
{
    /// <summary>
    /// Raised when a run restarts, so systems drop their run state.
    /// </summary>
    public sealed class RestartGameEvent : BaseEvent<RestartGameEvent>
    {
    }
}
