/*
 * Removes cards from the resolved target's card inventory in one of three modes. Random mode
 * shuffles series-filtered candidates and removes Count of them. Specific mode removes the listed
 * cards that are actually held. AllMatching mode removes every card that passes the series filter.
 * Each removal is requested as a separate RemoveCardEvent.
 */
using System;
using System.Collections.Generic;
using Sirenix.OdinInspector;
using DALROVO.CoreSystem;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.EffectComponents
{
    [MovedFrom(true, null, "POB.Runtime")]
    public class RemoveCardsEffect : EffectComponent<RemoveCardsEffectData>
    {
        public override void ExecuteEffect(Core target)
        {
            if (!TryResolveTarget(target, out var targetCore))
            {
                return;
            }

            // Targets without a PlayerInventory or CardInventory are skipped without any warning.
            var playerInventory = targetCore.GetCoreComponent<PlayerInventory>();
            if (playerInventory == null)
            {
                return;
            }

            var cardInventory = playerInventory.CardInventory;
            if (cardInventory == null)
            {
                return;
            }

            // A mode value outside the three cases removes nothing.
            switch (data.Mode)
            {
                case CardRemovalMode.Random:
                    RemoveRandomCards(targetCore, CollectMatchingCards(cardInventory));
                    break;
                case CardRemovalMode.Specific:
                    RemoveCards(targetCore, CollectSpecificCards(cardInventory));
                    break;
                case CardRemovalMode.AllMatching:
                    RemoveCards(targetCore, CollectMatchingCards(cardInventory));
                    break;
            }
        }

        /// <summary>
        /// Gathers every non-null held card whose series passes the filter; a null or empty filter
        /// admits all series.
        /// </summary>
        private List<CardDataSO> CollectMatchingCards(CardInventory cardInventory)
        {
            var candidates = new List<CardDataSO>();
            var allowedSeries = data.SeriesFilter;
            bool hasSeriesFilter = allowedSeries is { Length: > 0 };

            // CardStatus is enumerated as series/status pairs, so the filter is tested once per
            // series instead of once per card.
            foreach (var (series, cardStatus) in cardInventory.CardStatus)
            {
                if (hasSeriesFilter && Array.IndexOf(allowedSeries, series) < 0)
                {
                    continue;
                }

                foreach (var cardData in cardStatus.CardsData)
                {
                    if (cardData != null)
                    {
                        candidates.Add(cardData);
                    }
                }
            }

            return candidates;
        }

        /// <summary>
        /// Matches configured cards against held copies one for one. For example, Cards [A, A, B]
        /// against held [A, B] yields [A, B]: the second A finds no copy left.
        /// </summary>
        private List<CardDataSO> CollectSpecificCards(CardInventory cardInventory)
        {
            var result = new List<CardDataSO>();
            var configuredCards = data.Cards;
            if (configuredCards == null || configuredCards.Length <= 0)
            {
                return result;
            }

            var heldCards = new List<CardDataSO>();
            foreach (var cardStatus in cardInventory.CardStatus.Values)
            {
                foreach (var cardData in cardStatus.CardsData)
                {
                    if (cardData != null)
                    {
                        heldCards.Add(cardData);
                    }
                }
            }

            foreach (var cardData in configuredCards)
            {
                if (cardData == null)
                {
                    continue;
                }

                // Each match removes that copy from heldCards, so duplicate entries can claim only
                // as many copies as are held.
                int index = heldCards.IndexOf(cardData);
                if (index < 0)
                {
                    continue;
                }

                result.Add(cardData);
                heldCards.RemoveAt(index);
            }

            return result;
        }

        /// <summary>
        /// Runs a partial Fisher–Yates shuffle from the end of the list and takes the tail. For
        /// example, with 5 candidates and Count 2, i=4 swaps with a random index in 0..4, i=3 swaps
        /// with one in 0..3, the loop stops at i=2, and indices 3 and 4 are removed.
        /// </summary>
        private void RemoveRandomCards(Core targetCore, List<CardDataSO> candidates)
        {
            if (data.Count <= 0 || candidates.Count == 0)
            {
                return;
            }

            // Count is clamped to the number of candidates, so asking for more removes every
            // candidate.
            int removeCount = Mathf.Min(data.Count, candidates.Count);
            for (int i = candidates.Count - 1; i > candidates.Count - removeCount - 1; i--)
            {
                int rand = UnityEngine.Random.Range(0, i + 1);
                (candidates[rand], candidates[i]) = (candidates[i], candidates[rand]);
            }

            var selectedCards = new List<CardDataSO>(removeCount);
            // Takes the last removeCount slots, which are exactly the positions the shuffle
            // filled.
            for (int i = candidates.Count - removeCount; i < candidates.Count; i++)
            {
                selectedCards.Add(candidates[i]);
            }

            RemoveCards(targetCore, selectedCards);
        }

        private static void RemoveCards(Core targetCore, List<CardDataSO> cards)
        {
            foreach (var card in cards)
            {
                // Raises one event per list entry, in list order.
                SubjectEvent<RemoveCardEvent, Core, CardMutationContext>.Trigger(targetCore, new CardMutationContext(card));
            }
        }
    }

    [Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Gameplay,
        "移除卡牌",
        "按随机、指定或筛选批量规则移除目标身上的已有卡牌。",
        "Random 模式沿用旧逻辑：从目标 CardInventory 中按 Count 随机抽取并移除，可用 SeriesFilter 限定系列。Specific 模式只移除 Cards 中配置且目标确实持有的卡牌。AllMatching 模式移除 SeriesFilter 命中的全部已有卡牌，过滤为空时移除全部。仅对持有 PlayerInventory 的目标生效，其他目标静默跳过。遵守 Effect Target 字段。")]
    [MovedFrom(true, null, "POB.Runtime")]
    public class RemoveCardsEffectData : EffectComponentData<RemoveCardsEffect>
    {
        private bool ShowCount => Mode == CardRemovalMode.Random;
        private bool ShowSeriesFilter => Mode is CardRemovalMode.Random or CardRemovalMode.AllMatching;
        private bool ShowCards => Mode == CardRemovalMode.Specific;

        [field: SerializeField]
        public CardRemovalMode Mode { get; private set; }

        [field: SerializeField, Min(0)]
        public int Count { get; private set; } = 1;

        [field: SerializeField, Tooltip("Random/AllMatching 模式下限定可被移除的系列，留空表示所有系列均可被移除。")]
        public ItemSeries[] SeriesFilter { get; private set; } = Array.Empty<ItemSeries>();

        [field: SerializeField, Tooltip("Specific 模式下按列表顺序移除目标实际持有的卡牌。重复配置同一张卡可尝试移除多份。")]
        public CardDataSO[] Cards { get; private set; } = Array.Empty<CardDataSO>();
    }
}
