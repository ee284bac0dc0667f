using DALROVO.CoreSystem;
using DALROVO.Item;

namespace DALROVO
{
    /// <summary>
    /// Raised on a core with a talent that was just learned.
    /// </summary>
    public sealed class AddTalentEvent : SubjectEvent<AddTalentEvent, Core, TalentDataSO>
    {
    }
}
