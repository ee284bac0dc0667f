/*
 * Keeps one core's cards grouped by item series and installs what they grant, driven by subject
 * events registered on that core. Adding a card records it in its series' CardStatus, updates
 * synergy for its main and extra series, then installs the card's abilities unless the install
 * modifier registry returns Block, in which case block info is kept for display. Removing a card
 * reverses the synergy and drops everything installed with the card as source. Synergy events
 * install or remove synergy abilities through the same registry check. For the player core,
 * changes also fire player events, and non-restore adds log, save and count acquisitions.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using MoreMountains.Feedbacks;
using DALROVO.AbilitySystem;
using DALROVO.AbilitySystem.EffectComponents;

namespace DALROVO.CoreSystem
{
    public class CardInventory : InventoryBase
    {
        /// <summary>
        /// Entries are created lazily by GetOrCreateStatus and are only dropped by HandleReset, so
        /// a series keeps its entry after its last card is removed.
        /// </summary>
        public Dictionary<ItemSeries, CardStatus> CardStatus { get; private set; } = new();

        // 流派总卡牌数
        public int TotalCards => CardStatus.Values.Sum(cs => cs.CardsData.Count);

        // 流派总羁绊值
        public float TotalSynergy => CardStatus.Values.Sum(cs => cs.CurrentSynergy);
        /// <summary>
        /// Holds an entry only for cards whose ability install was blocked; it is removed when the
        /// card is later installed or removed, so a card has an entry exactly while it is held here
        /// with its abilities withheld.
        /// </summary>
        private readonly Dictionary<CardDataSO, CardAbilityBlockDisplayInfo> cardAbilityBlockInfo =
            new Dictionary<CardDataSO, CardAbilityBlockDisplayInfo>();

        /// <summary>
        /// Handlers are registered on this core only; OnRemove unregisters the same four method
        /// groups, so both lists must be kept in step.
        /// </summary>
        protected override void OnInit()
        {
            SubjectEvent<AddCardEvent, Core, CardMutationContext>.Register(core, AddCard);
            SubjectEvent<RemoveCardEvent, Core, CardMutationContext>.Register(core, RemoveCard);

            SubjectEvent<AddSynergyEvent, Core, SynergyMutationContext>.Register(core, AddSynergy);
            SubjectEvent<RemoveSynergyEvent, Core, SynergyMutationContext>.Register(core, RemoveSynergy);
        }

        protected override void OnRemove()
        {
            SubjectEvent<AddCardEvent, Core, CardMutationContext>.Unregister(core, AddCard);
            SubjectEvent<RemoveCardEvent, Core, CardMutationContext>.Unregister(core, RemoveCard);

            SubjectEvent<AddSynergyEvent, Core, SynergyMutationContext>.Unregister(core, AddSynergy);
            SubjectEvent<RemoveSynergyEvent, Core, SynergyMutationContext>.Unregister(core, RemoveSynergy);
        }

        #region Card
        private void AddCard(CardMutationContext context)
        {
            var cardData = context.CardData;
            // A restore installs with the Restore reason and skips all tracking below (analytics,
            // collection save, acquisition counter, achievement).
            var installReason = context.IsRestore ? AbilityInstallReason.Restore : AbilityInstallReason.Runtime;
            var shouldTrack = !context.IsRestore;
            if (cardData == null)
            {
                return;
            }

            var cardStatus = GetOrCreateStatus(cardData.ItemSeries);
            // If the series status does not accept the card, nothing else happens: no synergy
            // change, no ability, no events.
            if (!cardStatus.AddCard(cardData))
            {
                return;
            }

            UpdateCardStatusSynergy(cardData, true, installReason);

            // Synergy is updated before the card's own abilities, so synergy abilities triggered
            // by this card are installed first.
            if (ShouldInstallCardAbility(cardData, out var blockInfo))
            {
                // Clears any block info left from an earlier blocked add of the same card.
                cardAbilityBlockInfo.Remove(cardData);
                // The card is both the item data and the source, which is what lets
                // RemoveAllFromSource(cardData) in RemoveCard find everything installed here.
                AddAbility(cardData, cardData, installReason);
            }
            else
            {
                cardAbilityBlockInfo[cardData] = blockInfo;
            }

            if (core.IsPlayer)
            {
                BaseEvent<AddPlayerCardEvent, CardDataSO>.Trigger(cardData);

                if (shouldTrack)
                {
                    POBAnalytics.LogTimeline("AddCard", cardData.ID);
                    SaveUtilities.SaveCardCollection(cardData);
                    // The counter is raised before the threshold check, so the add that brings the
                    // counter up to the target is the one that unlocks.
                    GameProgressManager.SaveData.RoundPluginsAcquired++;

                    if (POBAchievements.TryGetThreshold(SpecialAchievementType.Overload150, out var target)
                        && GameProgressManager.SaveData.RoundPluginsAcquired >= target)
                    {
                        POBAchievements.Unlock(SpecialAchievementType.Overload150);
                    }
                }
            }
        }

        private void RemoveCard(CardMutationContext context)
        {
            var cardData = context.CardData;
            var shouldTrack = !context.IsRestore;
            if (cardData == null)
            {
                return;
            }

            // A card whose series has no status was never added, so the remove is ignored.
            if (!CardStatus.TryGetValue(cardData.ItemSeries, out var cardStatus))
            {
                return;
            }

            if (!cardStatus.RemoveCard(cardData))
            {
                return;
            }

            // Synergy is lowered before the card's installations are removed, mirroring the order
            // used in AddCard.
            UpdateCardStatusSynergy(
                cardData,
                false,
                context.IsRestore
                    ? AbilityInstallReason.Restore
                    : AbilityInstallReason.Runtime);
            // Removes every stat batch, player param token and ability handler stored under this
            // card as source, not just the latest stack entry.
            RemoveAllFromSource(cardData);
            cardAbilityBlockInfo.Remove(cardData);
            if (core.IsPlayer)
            {
                BaseEvent<RemovePlayerCardEvent, CardDataSO>.Trigger(cardData);

                if (shouldTrack)
                {
                    POBAnalytics.LogTimeline("RemoveCard", cardData.ID);
                }
            }
        }

        private void AddSynergy(SynergyMutationContext context)
        {
            CardSynergyDataSO synergyData = context.SynergyData;
            if (ShouldInstallSynergyAbility(synergyData))
            {
                AddAbility(synergyData, synergyData, context.InstallReason);
            }
        }

        /// <summary>
        /// Works even when the synergy ability was blocked at add time: every removal step returns
        /// early when nothing is tracked for that source.
        /// </summary>
        private void RemoveSynergy(SynergyMutationContext context)
        {
            RemoveAbility(context.SynergyData);
        }

        /// <summary>
        /// A null or destroyed card, or one never blocked, yields false and a default info.
        /// </summary>
        public bool TryGetCardAbilityBlockInfo(CardDataSO card, out CardAbilityBlockDisplayInfo info)
        {
            if (card && cardAbilityBlockInfo.TryGetValue(card, out info))
            {
                return true;
            }

            info = default;
            return false;
        }

        /// <summary>
        /// Any decision other than Block means install. On Block the info is flagged true and
        /// carries the debug entry's name resolver, or null when the registry gave no entry.
        /// </summary>
        private bool ShouldInstallCardAbility(
            CardDataSO card,
            out CardAbilityBlockDisplayInfo blockInfo)
        {
            blockInfo = default;
            if (CardAbilityInstallModifierRegistry.Evaluate(
                    core,
                    CardAbilityInstallTarget.CardAbility,
                    card,
                    out CardAbilityInstallModifierDebugEntry? debugEntry)
                != CardAbilityInstallDecision.Block)
            {
                return true;
            }

            blockInfo = new CardAbilityBlockDisplayInfo(
                true,
                debugEntry.HasValue
                    ? debugEntry.Value.DisplaySourceNameResolver
                    : null);
            return false;
        }

        private bool ShouldInstallSynergyAbility(CardSynergyDataSO synergyData)
        {
            return CardAbilityInstallModifierRegistry.Evaluate(
                       core,
                       CardAbilityInstallTarget.SynergyAbility,
                       synergyData)
                   != CardAbilityInstallDecision.Block;
        }

        /// <summary>
        /// The amount comes from the card's rarity; a rarity missing from the config gives 0. It is
        /// applied to the main series and to each extra series that differs from it, and only where
        /// CardConfig has synergy data for that series. Example: main A with extras [A, B] updates
        /// A once and B once.
        /// </summary>
        private void UpdateCardStatusSynergy(
            CardDataSO card,
            bool isAdding,
            AbilityInstallReason installReason)
        {
            var config = POBAssets.SelectorConfig;
            config.CardSynergy.TryGetValue(card.Rarity, out float synergy);

            if (POBAssets.CardConfig.SynergyData.TryGetValue(card.ItemSeries, out var synergyData))
            {
                GetOrCreateStatus(card.ItemSeries)
                .UpdateSynergy(synergy, isAdding, synergyData, core, installReason);
            }

            if (card.ExtraSeries != null)
            {
                foreach (var extraSeries in card.ExtraSeries)
                {
                    if (extraSeries == card.ItemSeries)
                        continue;
                    if (POBAssets.CardConfig.SynergyData.TryGetValue(extraSeries, out var extraSeriesData))
                    {
                        GetOrCreateStatus(extraSeries)
                        .UpdateSynergy(synergy, isAdding, extraSeriesData, core, installReason);
                    }
                }
            }
        }

        /// <summary>
        /// Creates and stores an empty status on first use of a series.
        /// </summary>
        private CardStatus GetOrCreateStatus(ItemSeries series)
        {
            if (CardStatus.TryGetValue(series, out var status))
                return status;

            status = new CardStatus();
            CardStatus[series] = status;
            return status;
        }
        #endregion

        /// <summary>
        /// The card lists are copied first because each RemoveCardEvent runs RemoveCard, which
        /// changes those lists while the loop runs. Removal goes through the event so it follows
        /// the same path as any other card removal before the state is cleared.
        /// </summary>
        protected override void HandleReset()
        {
            var allCards = CardStatus.Values.ToList().SelectMany(status => status.CardsData.ToList()).ToList();
            foreach (var cardData in allCards)
            {
                SubjectEvent<RemoveCardEvent, Core, CardMutationContext>.Trigger(core, cardData);
            }
            CardStatus.Clear();
            cardAbilityBlockInfo.Clear();
        }
    }
}
