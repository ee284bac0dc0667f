using DALROVO.CoreSystem;

namespace DALROVO
{
    /// <summary>
    /// Raised with a core that enters its break state (its poise ran out).
    /// </summary>
    public sealed class BreakEvent : BaseEvent<BreakEvent, Core>
    {
    }
}
