/*
 * Config asset of tuning values for random selection: rarity weights for weapons, cards and
 * affixes, affix count ranges, default rarity and series chances, card synergy values by rarity,
 * resource amounts for selling and rerolling cards, slot and per-series limits, and the two
 * parameters of the luck curve. ConfigInitSingleton exposes it as SelectorConfig.Current.
 */
using UnityEngine;
using System.Collections.Generic;

namespace DALROVO
{
    [CreateAssetMenu(fileName = "SelectorConfigData", menuName = "DALROVO/ConfigData/SelectorConfig")]
    public class SelectorConfig : ConfigInitSingleton<SelectorConfig>
    {
        //武器、卡牌稀有度权重
        [field: SerializeField] public Dictionary<ItemRarity, float> WeaponRarityWeight { get; private set; } = new();
        /// <summary>
        /// Each rarity maps to a MinMaxInt range of affix counts, alongside a separate weight table
        /// for affix rarity.
        /// </summary>
        [field: SerializeField] public Dictionary<ItemRarity, MinMaxInt> AffixesRange { get; private set; } = new();
        [field: SerializeField] public Dictionary<ItemRarity, float> AffixesRarityWeight { get; private set; } = new();
        [field: SerializeField] public Dictionary<ItemRarity, float> DefaultRarityChance { get; private set; } = new();
        [field: SerializeField] public Dictionary<ItemSeries, float> DefaultSeriesChance { get; private set; } = new();
        [field: SerializeField] public Dictionary<ItemRarity, float> CardSynergy { get; private set; } = new();
        [field: SerializeField] public Dictionary<ResourceType, int> SellCardResource { get; private set; } = new();
        [field: SerializeField] public Dictionary<ResourceType, int> ReRollCard_2_Resource { get; private set; } = new();
        /// <summary>
        /// The values given here only seed a newly created asset; serialized values in the asset
        /// take precedence.
        /// </summary>
        [field: SerializeField] public int Slots { get; private set; } = 3;
        [field: SerializeField] public int MaxPerSeries { get; private set; } = 1;
        [field: SerializeField] public float DiversityDecay { get; private set; } = 0.25f;
        [field: SerializeField] public float CardSeriesWeightIncrease { get; private set; } = 1f;
        //幸运参数
        [field: Tooltip("控制幸运曲线的横向伸展：\n数值越大，幸运提升越平缓（需要更高幸运才能明显生效）；\n数值越小，幸运在前期就能快速体现。=== 幸运效果计算 ===\n    对数型、可无限叠加、边际收益递减：\n    effect = sign(luck) * log(1 + |luck| / LuckScale)\n    \n    特性：\n      • 幸运在 ±100 左右时开始产生明显影响（约 0.3 的有效增益）\n      • 幸运 200~500 时倾斜感明显（约 0.5~0.9）\n      • 幸运 1000+ 时趋于饱和（effect ≈ 1.2，收益递减）\n     • 负幸运会反向倾斜（更容易抽到低稀有度）")]

        [field: SerializeField] public float LuckScale { get; private set; } = 300f;

        /// <summary>
        /// Under the formula in the tooltips, zero luck gives an effect of 0, so factor = exp(0) =
        /// 1 and the weights stay unchanged whatever LuckScale or LuckStrength is set to.
        /// </summary>
        [field: Tooltip("控制幸运对稀有度分布的整体影响强度：\n数值越大，高稀有度概率提升更明显，低稀有度下降更快；\n数值越小，倾斜更温和。   === 生成倾斜后的权重表 ===\n    思路：根据稀有度阶层（高稀有度为正中心偏右，低稀有度为负中心偏左）\n     通过指数函数调整权重：factor = exp(Strength * effect * centered)\n    → 高幸运时，高稀有度概率被放大、低稀有度被压低")]

        [field: SerializeField] public float LuckStrength { get; private set; } = 1.5f;

    }
}
