using DALROVO.CoreSystem;
using DALROVO.Item;

namespace DALROVO
{
    /// <summary>
    /// Raised on a core with a talent that was just removed.
    /// </summary>
    public sealed class RemoveTalentEvent : SubjectEvent<RemoveTalentEvent, Core, TalentDataSO>
    {
    }
}
