using DALROVO.CoreSystem;

namespace DALROVO
{
    /// <summary>
    /// Asks the player that owns the core to enter a state; the answer says whether it accepted.
    /// </summary>
    public sealed class RequestPlayerStateTransitionEvent : SubjectFuncEvent<RequestPlayerStateTransitionEvent, Core, PlayerStateRequest, bool>
    {
    }
}
