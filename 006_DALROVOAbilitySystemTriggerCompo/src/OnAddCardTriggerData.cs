/*
 * Settings for OnAddCardTrigger: an optional series filter, an optional per-rarity repeat count,
 * and whether restored cards are ignored. MatchesSeriesFilter and GetTimes hold the filtering and
 * counting rules the trigger applies to each added card.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    [MovedFrom(true, null, "DALROVO.Runtime")]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Trigger,
        "获得卡牌",
        "获得卡牌时触发，可按系列与稀有度过滤。",
        "适合做抽卡后返利、成就累计、构筑联动或获得特定品质/系列卡牌时追加效果。SeriesFilter 留空时兼容旧行为，填入系列后会匹配卡牌主系列和额外系列。若在读档恢复时不希望重复生效，可配合 SuppressOnRestore。"
    )]
    public class OnAddCardTriggerData : TriggerComponentData<OnAddCardTrigger>
    {
        [field: SerializeField] public bool TriggerByRarity { get; private set; }
        [field: SerializeField, Tooltip("留空表示获得任意系列卡牌都触发；非空时匹配卡牌主系列或额外系列。")]
        public ItemSeries[] SeriesFilter { get; private set; }
        /// <summary>
        /// Maps a rarity to how many times one card triggers. It is read only by GetTimes.
        /// </summary>
        [SerializeField] Dictionary<ItemRarity, int> rarityMap;
        [field: SerializeField]
        public bool SuppressOnRestore { get; private set; }

        public int GetTimes(ItemRarity rarity)
        {
            // A rarity with no entry triggers once, and Mathf.Max raises anything below 1 to 1. A
            // mapping of 0 or -2 still gives one trigger, while 3 gives three.
            if (!rarityMap.TryGetValue(rarity, out var num))
            {
                return 1;
            }
            return Mathf.Max(1, num);
        }

        public bool MatchesSeriesFilter(CardDataSO cardData)
        {
            if (cardData == null)
            {
                return false;
            }

            // A null or empty filter accepts every non-null card.
            if (SeriesFilter == null || SeriesFilter.Length == 0)
            {
                return true;
            }

            if (System.Array.IndexOf(SeriesFilter, cardData.ItemSeries) >= 0)
            {
                return true;
            }

            // If the main series is not in the filter, one matching extra series is enough. A card
            // whose extra-series array is null fails.
            ItemSeries[] extraSeries = cardData.ExtraSeries;
            if (extraSeries == null)
            {
                return false;
            }

            for (int i = 0; i < extraSeries.Length; i++)
            {
                if (System.Array.IndexOf(SeriesFilter, extraSeries[i]) >= 0)
                {
                    return true;
                }
            }

            return false;
        }
    }
}
