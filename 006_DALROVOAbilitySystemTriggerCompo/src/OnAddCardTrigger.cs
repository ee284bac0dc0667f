/*
 * Fires the ability when a card is added to its core, listening on AddCardEvent with the core as
 * subject from OnAdd until OnRemove. A card passes only if it is non-null, is not a suppressed
 * restore, and matches the series filter. It then triggers once, or a rarity-based number of
 * times.
 */
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    public class OnAddCardTrigger : TriggerComponent<OnAddCardTriggerData>
    {
        public override void OnAdd()
        {
            SubjectEvent<AddCardEvent, Core, CardMutationContext>.Register(core, HandleAddCard);
        }

        public override void OnRemove()
        {
            SubjectEvent<AddCardEvent, Core, CardMutationContext>.Unregister(core, HandleAddCard);
        }

        private void HandleAddCard(CardMutationContext context)
        {
            CardDataSO cardData = context.CardData;
            if (cardData == null)
            {
                return;
            }

            if (context.IsRestore && data.SuppressOnRestore)
            {
                return;
            }

            if (!data.MatchesSeriesFilter(cardData))
            {
                return;
            }

            // With TriggerByRarity on, a rarity mapped to 3 makes three Trigger calls for one
            // card. Otherwise each card triggers once.
            int times = 1;
            if (data.TriggerByRarity)
            {
                times = data.GetTimes(cardData.Rarity);
            }

            for (int i = 0; i < times; i++)
            {
                Trigger(core);
            }
        }
    }
}
