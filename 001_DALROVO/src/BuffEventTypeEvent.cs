using DALROVO.BuffSystem;

namespace DALROVO
{
    /// <summary>
    /// Raised with the kind of buff event and the buff it happened to.
    /// </summary>
    public sealed class BuffEventTypeEvent : BaseEvent<BuffEventTypeEvent, (BuffEventType, BuffHandler)>
    {
    }
}
