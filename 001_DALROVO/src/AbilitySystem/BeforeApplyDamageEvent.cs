using DALROVO.CoreSystem;

namespace DALROVO.AbilitySystem
{
    /// <summary>
    /// Raised for each incoming hit after the receive listeners and before the damage is applied. Listeners are global and
    /// may consume the hit or replace its DamageInfo on the context.
    /// </summary>
    public sealed class BeforeApplyDamageEvent : BaseEvent<BeforeApplyDamageEvent, IncomingHitContext>
    {
        /// <summary>The target travels in the context, so every listener hears the hit, whichever core takes it.</summary>
        public static void Trigger(Core target, IncomingHitContext context) => Trigger(context);
    }
}
