/*
 * Removes cards from the player's card inventory in one of three configured modes. The modes are
 * every card, every card in the listed series, or one random card from the first listed series
 * that has any. Each mode first confirms there is something to remove, so the player is never
 * charged for nothing. It then purchases, records the interaction and raises a remove event per
 * card. Only a completed removal reaches the shared ending, which plays feedback, raises the price
 * and disables the pickup for good.
 */
using DALROVO.CoreSystem;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace DALROVO.Item
{
    public class RemoveCardsPickup : POBPickup
    {
        [SerializeField] private bool clearAllCards;
        [SerializeField] private List<ItemSeries> RemoveSeries;
        [SerializeField] private bool randomRemoveOneCard;

        protected override InteractionPurchaseTiming PurchaseTiming =>
            InteractionPurchaseTiming.DeferUntilValidInteraction;

        public override void HandleInteract(Core core)
        {
            var cardInventory = core.GetCoreComponent<PlayerInventory>().CardInventory;

            // `clearAllCards` takes precedence. When it is set, `RemoveSeries` and
            // `randomRemoveOneCard` are ignored.
            if (clearAllCards)
            {
                bool hasRemovableCards = cardInventory.CardStatus.Values
                    .Any(status => status.CardsData.Count > 0);
                if (!hasRemovableCards)
                {
                    return;
                }

                if (!TryPurchase(this, core))
                {
                    return;
                }

                RecordSuccessfulInteraction(core);

                // All cards are gathered into a separate list before any remove event fires.
                // Removals made during the loop then cannot alter the collection being walked.
                var allCards = cardInventory.CardStatus.Values
                    .SelectMany(status => status.CardsData.ToList())
                    .ToList();

                foreach (var card in allCards)
                {
                    SubjectEvent<RemoveCardEvent, Core, CardMutationContext>.Trigger(core, card);
                }
            }
            else
            {
                // Checks that a listed series has an entry holding at least one card.
                bool hasValidCardInSeries = false;
                foreach (var series in RemoveSeries)
                {
                    if (cardInventory.CardStatus.TryGetValue(series, out var seriesStatus) &&
                        seriesStatus.CardsData.Count > 0)
                    {
                        hasValidCardInSeries = true;
                        break;
                    }
                }

                if (!hasValidCardInSeries)
                {
                    return;
                }

                if (!TryPurchase(this, core))
                {
                    return;
                }

                RecordSuccessfulInteraction(core);

                if (randomRemoveOneCard)
                {
                    // Only the first series in list order that holds cards is used. `Random.Range`
                    // with ints excludes the upper bound, so the index is always within 0 to Count
                    // minus 1.
                    foreach (var series in RemoveSeries)
                    {
                        if (cardInventory.CardStatus.TryGetValue(series, out var cardStatus) &&
                            cardStatus.CardsData.Count > 0)
                        {
                            int randomIndex = Random.Range(0, cardStatus.CardsData.Count);
                            var randomCard = cardStatus.CardsData[randomIndex];

                            SubjectEvent<RemoveCardEvent, Core, CardMutationContext>.Trigger(core, randomCard);
                            break;
                        }
                    }
                }
                else
                {
                    foreach (var series in RemoveSeries)
                    {
                        if (cardInventory.CardStatus.TryGetValue(series, out var cardStatus))
                        {
                            // `ToList` snapshots the series, so removing cards while iterating
                            // does not disturb the loop.
                            foreach (var card in cardStatus.CardsData.ToList())
                            {
                                SubjectEvent<RemoveCardEvent, Core, CardMutationContext>.Trigger(core, card);
                            }
                        }
                    }
                }
            }
            
            // This ending is reached only after a successful purchase. Every early return above
            // leaves the price and the pickup untouched.
            POBAssetsUtilities.FeedBack(pickupConfig.RemoveFB, core, core.DamagePosition);

            IncreasePrice();
            DisablePickupCompletely();
        }
    }
}
