using DALROVO.CoreSystem;

namespace DALROVO
{
    /// <summary>
    /// Raised on a core to remove the abilities that an item carries.
    /// </summary>
    public sealed class RemoveAbilityEvent : SubjectEvent<RemoveAbilityEvent, Core, POBItemDataSO>
    {
    }
}
