/*
 * Declares event types for skills, ultimates, state and phase changes. Each has a Core as its
 * subject, and most carry the related SkillDataSO or StateType, through SubjectEvent.
 */
using DALROVO.CoreSystem;
using DALROVO.FSMSystem;

namespace DALROVO
{
    public class SkillUsedEvent : SubjectEvent<SkillUsedEvent, Core, SkillDataSO>
    {
    }

    public class SkillStackRecoveredEvent : SubjectEvent<SkillStackRecoveredEvent, Core, SkillDataSO>
    {
    }

    public class UltActivatedEvent : SubjectEvent<UltActivatedEvent, Core, SkillDataSO>
    {
    }

    public class UltEndedEvent : SubjectEvent<UltEndedEvent, Core, SkillDataSO>
    {
    }

    public class StateEvent : SubjectEvent<StateEvent, Core, StateType>
    {
    }

    public class PhaseChangeEvent : SubjectEvent<PhaseChangeEvent, Core>
    {
    }
}
