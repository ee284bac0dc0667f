using DALROVO.CoreSystem;

namespace DALROVO
{
    /// <summary>
    /// Raised on a core to add the abilities that an item carries.
    /// </summary>
    public sealed class AddAbilityEvent : SubjectEvent<AddAbilityEvent, Core, POBItemDataSO>
    {
    }
}
