using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;

namespace DALROVO
{
    /// <summary>
    /// Asks the owner of the core to run an ability action; the answer is its result.
    /// </summary>
    public sealed class RequestAbilityActionEvent : SubjectFuncEvent<RequestAbilityActionEvent, Core, AbilityActionRequest, AbilityActionRequestResult>
    {
    }
}
