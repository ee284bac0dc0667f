using DALROVO.CoreSystem;

namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// One phase of an ability action as it is broadcast: the Core running it, the action, the
    /// phase reached, and the data and Core that requested it.
    /// </summary>
    public sealed class AbilityActionEventContext
    {
        public AbilityActionEventContext(Core core, AbilityActionDataSO action, AbilityActionPhase phase, object sourceData, Core sourceCore)
        {
            Core = core;
            Action = action;
            Phase = phase;
            SourceData = sourceData;
            SourceCore = sourceCore;
        }

        public Core Core { get; }
        public AbilityActionDataSO Action { get; }
        public AbilityActionPhase Phase { get; }
        public object SourceData { get; }
        public Core SourceCore { get; }
    }
}
