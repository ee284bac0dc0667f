/*
 * Shared card-matching tests, one per match mode, used by rule Matches methods; each returns false
 * for a null or destroyed item.
 */
using System.Collections.Generic;
using System.Linq;
using DALROVO;

namespace DALROVO.AbilitySystem.EffectComponents
{
    internal static class CardRuleMatchUtility
    {
        /// <summary>
        /// Items without any negative type never match, while an empty filter list matches every
        /// item that has at least one.
        /// </summary>
        internal static bool MatchesNegativeTypes(POBItemDataSO item, IReadOnlyList<ItemNegativeType> negativeTypes)
        {
            if (!item || item.NegativeTypes is not { Length: > 0 })
            {
                return false;
            }

            return negativeTypes.Count == 0 ||
                   item.NegativeTypes.Any(type => negativeTypes.Contains(type));
        }

        /// <summary>
        /// Unlike negative types, an empty series list matches nothing. The card's main series is
        /// checked before its extra series.
        /// </summary>
        internal static bool MatchesItemSeries(CardDataSO card, IReadOnlyList<ItemSeries> itemSeries)
        {
            if (!card || itemSeries.Count == 0)
            {
                return false;
            }

            if (itemSeries.Contains(card.ItemSeries))
            {
                return true;
            }

            return card.ExtraSeries is { Length: > 0 } &&
                   card.ExtraSeries.Any(series => itemSeries.Contains(series));
        }

        /// <summary>
        /// Matches by reference in cards, skipping destroyed entries, or by an exact case-sensitive
        /// ID, skipping blank IDs.
        /// </summary>
        internal static bool MatchesExplicitCard(
            CardDataSO card,
            IReadOnlyList<CardDataSO> cards,
            IReadOnlyList<string> cardIds)
        {
            if (!card)
            {
                return false;
            }

            return cards.Any(candidate => candidate && candidate == card) ||
                   cardIds.Any(id => !string.IsNullOrWhiteSpace(id) &&
                                     string.Equals(id, card.ID, System.StringComparison.Ordinal));
        }
    }
}
