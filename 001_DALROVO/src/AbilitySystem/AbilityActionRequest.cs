using DALROVO.CoreSystem;
using DALROVO.FSMSystem;

namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// A request to run an ability action: who asks, on whom, which action, and the data it came
    /// from. Player actions also carry the state to enter as, a lifecycle to commit through, and
    /// skip the entry-state check because their caller has already made it.
    /// </summary>
    public readonly struct AbilityActionRequest
    {
        public AbilityActionRequest(Core sourceCore, Core targetCore, AbilityActionDataSO action, object sourceData)
            : this(sourceCore, targetCore, action, sourceData, null, null, false)
        {
        }

        private AbilityActionRequest(Core sourceCore, Core targetCore, AbilityActionDataSO action, object sourceData,
            IAbilityActionLifecycleParticipant lifecycle, StateType? entryStateType, bool callerValidatedEntry)
        {
            SourceCore = sourceCore;
            TargetCore = targetCore;
            Action = action;
            SourceData = sourceData;
            Lifecycle = lifecycle;
            EntryStateType = entryStateType;
            CallerValidatedEntry = callerValidatedEntry;
        }

        public Core SourceCore { get; }
        public Core TargetCore { get; }
        public AbilityActionDataSO Action { get; }
        public object SourceData { get; }
        public IAbilityActionLifecycleParticipant Lifecycle { get; }
        public StateType? EntryStateType { get; }
        public bool CallerValidatedEntry { get; }

        public static AbilityActionRequest ForPlayerAction(Core core, AbilityActionDataSO action, object sourceData,
            IAbilityActionLifecycleParticipant lifecycle, StateType entryStateType)
        {
            return new AbilityActionRequest(core, core, action, sourceData, lifecycle, entryStateType, true);
        }
    }
}
