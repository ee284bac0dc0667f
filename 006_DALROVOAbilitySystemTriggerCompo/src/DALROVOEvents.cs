using DALROVO.CoreSystem;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    /// <summary>
    /// One place for the subject events that trigger components listen to. Each member is the
    /// event type itself, so registering here keys on the same event that the raisers trigger
    /// (e.g. DALROVOEvents.OnCoreBlock.Register reaches OnCoreBlockEvent.Trigger).
    /// </summary>
    public static class DALROVOEvents
    {
        public class OnState : StateEvent { }

        public class OnSkillUsed : SkillUsedEvent { }

        public class OnSkillStackRecovered : SkillStackRecoveredEvent { }

        public class OnUltActivated : UltActivatedEvent { }

        public class OnUltEnded : UltEndedEvent { }

        public class OnCoreBlock : OnCoreBlockEvent { }

        public class OnCoreParry : OnCoreParryEvent { }

        public class OnCoreAccurateCharge : OnCoreAccurateChargeEvent { }

        public class OnCoreCharge : OnCoreChargeEvent { }

        public class OnWeaponAction : WeaponActionEvent { }

        public class OnWeaponRuntimeAction : WeaponRuntimeActionEvent { }
    }
}
