/*
 * Data asset for a food item: rarity, sprite, a list of buff dictionaries, a weight, and a heal
 * rule that adds a percentage of maximum health to a flat amount.
 */
using System.Collections.Generic;
using UnityEngine;
using DALROVO.AbilitySystem.EffectComponents;

namespace DALROVO
{
    /// <summary>
    /// 食物配置
    /// </summary>
    [CreateAssetMenu(fileName = "FoodConfig", menuName = "POB/FoodConfig")]
    public class FoodDataSO : POBItemDataSO
    {
        /// <summary>
        /// 稀有度
        /// </summary>
        [field: SerializeField] public ItemRarity Rarity { get; private set; }

        /// <summary>
        /// 食物图片
        /// </summary>
        [field: SerializeField] public Sprite FoodImage { get; private set; }

        /// <summary>
        /// Starts as an empty array, not null, so assets created in code can be iterated without a
        /// check.
        /// </summary>
        [field: SerializeField] public Dictionary<BuffType, BuffAbleInfo>[] Buffs { get; private set; } = new Dictionary<BuffType, BuffAbleInfo>[0];

        /// <summary>
        /// 治疗百分比
        /// </summary>
        [field: SerializeField, Range(0, 1)] public float HealPercentage { get; private set; }

        /// <summary>
        /// 固定回血量，与最大生命百分比回血相加
        /// </summary>
        [field: SerializeField, Min(0), Tooltip("固定回血量，与最大生命百分比回血相加")] public int FixedHealAmount { get; private set; }

        /// <summary>
        /// 权重
        /// </summary>
        [field: SerializeField] public float Weight { get; private set; }

        /// <summary>
        /// 获取实际治疗量，包含最大生命值百分比与固定生命值
        /// </summary>
        public int GetHealAmount(float maxHealth)
        {
            // Example: maxHealth 250 at 0.25 is 62.5, which rounds to even as 62; adding a
            // FixedHealAmount of 10 gives 72. No cap against current health is applied here.
            return Mathf.RoundToInt(maxHealth * HealPercentage) + FixedHealAmount;
        }
    }
}
