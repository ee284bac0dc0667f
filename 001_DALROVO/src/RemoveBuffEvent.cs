using DALROVO.CoreSystem;

namespace DALROVO
{
    /// <summary>
    /// Raised on a core to remove the named buff from it.
    /// </summary>
    public sealed class RemoveBuffEvent : SubjectEvent<RemoveBuffEvent, Core, string>
    {
    }
}
