using DALROVO.CoreSystem;

namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// Raised on a Core and ability pair each time that ability executes, with the target.
    /// </summary>
    public class OnExecuteAbilityEvent : SubjectEvent<OnExecuteAbilityEvent, (Core, AbilityDataSO), Core>
    {
    }

    /// <summary>
    /// Like OnExecuteAbilityEvent, but carries the execution's target and source.
    /// </summary>
    public class OnExecuteAbilityWithContextEvent : SubjectEvent<OnExecuteAbilityWithContextEvent, (Core, AbilityDataSO), AbilityExecutionEventContext>
    {
    }

    /// <summary>
    /// Raised on a Core for each phase of the ability action it runs.
    /// </summary>
    public class AbilityActionEvent : SubjectEvent<AbilityActionEvent, Core, AbilityActionEventContext>
    {
    }

    /// <summary>
    /// Raised on a Core for each numbered animation frame event of its running ability action.
    /// </summary>
    public class AbilityAnimationFrameEvent : SubjectEvent<AbilityAnimationFrameEvent, Core, AbilityAnimationFrameEventContext>
    {
    }
}
