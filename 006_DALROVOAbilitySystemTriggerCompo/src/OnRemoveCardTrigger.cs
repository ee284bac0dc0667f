/*
 * Fires once for each RemoveCardEvent raised on this core, except for restores when suppression is
 * set; OnAdd and OnRemove pair the registration.
 */
using DALROVO.CoreSystem;
using UnityEngine;
namespace DALROVO.AbilitySystem.TriggerComponents
{
    public class OnRemoveCardTrigger : TriggerComponent<OnRemoveCardTriggerData>
    {
        public override void OnAdd()
        {
            SubjectEvent<RemoveCardEvent, Core, CardMutationContext>.Register(core, HandleRemoveCard);
        }

        public override void OnRemove()
        {
            SubjectEvent<RemoveCardEvent, Core, CardMutationContext>.Unregister(core, HandleRemoveCard);
        }

        private void HandleRemoveCard(CardMutationContext context)
        {
            // Restore events still fire unless SuppressOnRestore is set.
            if (context.IsRestore && data.SuppressOnRestore)
                return;
            Trigger(core);
        }
    }
}
