/*
 * Holds the card pools and per-series synergy tiers as a config asset, which ConfigInitSingleton
 * makes available as CardConfig.Current once InitializeCurrent has run. It answers two lookups:
 * whether a series shows synergy, which it does unless the series is listed in noSynergySeries,
 * and the top synergy threshold configured for a series.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO
{
    [CreateAssetMenu(fileName = "CardConfig", menuName = "DALROVO/ConfigData/CardConfig")]
    public class CardConfig : ConfigInitSingleton<CardConfig>
    {
        [field: SerializeField] public Dictionary<string, CardDataSO> CardData { get; private set; } = new(); //卡牌数据池
        [field: SerializeField] public Dictionary<string, CardDataSO> AllCardData { get; private set; } = new(); //所有卡牌数据池，因为不解锁卡池有额外逻辑控制卡池添加卡牌否则不当做添加卡牌
        [field: SerializeField] public Dictionary<string, CardDataSO> HorseRaceCardData { get; private set; } = new(); //未解锁卡池
        [field: SerializeField] public Dictionary<ItemSeries, List<CardSynergyDataSO>> SynergyData { get; private set; } = new(); //系列羁绊数据池
        [field: SerializeField] public List<CardDataSO> NegativeCardData { get; private set; } = new(); //插入负面卡池的卡

        [SerializeField] HashSet<ItemSeries> noSynergySeries = new();

        public bool ShowSynergy(ItemSeries series) => !noSynergySeries.Contains(series);

        /// <summary>
        /// Scans the series list for its largest UnlockSynergyValue, so thresholds 2, 4 and 6 give
        /// 6. A missing series, an empty list, or values that are all zero or below give 0.
        /// </summary>
        public float GetMaxSynergy(ItemSeries series)
        {
            if (!SynergyData.TryGetValue(series, out var list) || list.Count == 0)
                return 0f;

            float maxVal = 0f;
            foreach (var entry in list)
            {
                if (entry.UnlockSynergyValue > maxVal)
                    maxVal = entry.UnlockSynergyValue;
            }
            return maxVal;
        }
    }
}
