using DALROVO.CoreSystem;

namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// A numbered animation frame event of a running ability action, with the action's source and
    /// whether the action had committed when the frame played.
    /// </summary>
    public sealed class AbilityAnimationFrameEventContext
    {
        public AbilityAnimationFrameEventContext(Core core, AbilityActionDataSO action, int eventId, object sourceData, Core sourceCore, bool isCommitted)
        {
            Core = core;
            Action = action;
            EventId = eventId;
            SourceData = sourceData;
            SourceCore = sourceCore;
            IsCommitted = isCommitted;
        }

        public Core Core { get; }
        public AbilityActionDataSO Action { get; }
        public int EventId { get; }
        public object SourceData { get; }
        public Core SourceCore { get; }
        public bool IsCommitted { get; }
    }
}
