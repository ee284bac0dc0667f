using DALROVO.CoreSystem;
using DALROVO.BuffSystem;

namespace DALROVO
{
    /// <summary>
    /// Raised on a core when one of its buffs is released.
    /// </summary>
    public sealed class ReleaseBuffEvent : SubjectEvent<ReleaseBuffEvent, Core, BuffHandler>
    {
    }
}
