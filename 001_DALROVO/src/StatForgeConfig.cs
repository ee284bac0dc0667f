/*
 * Designer-set data for stat forging. Each axis policy is keyed by a StatType and ModType pair,
 * the same pair stored in each ForgedEntry. It also carries counts, local soft and hard caps,
 * flags and two multipliers limited to 0–1. StatForgeConfig is a singleton asset holding the
 * candidate definitions, rarity weights, those policies, the ultimate and pity settings. Private
 * setters mean these values come from serialized asset data, not from code.
 */
using System;
using System.Collections.Generic;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// 单条属性的饱和策略。
    /// </summary>
    [Serializable]
    public sealed class StatForgeAxisPolicy
    {
        [field: SerializeField] public StatType StatType { get; private set; }
        /// <summary>
        /// Defaults to Flat, so a policy left unedited applies to flat modifiers.
        /// </summary>
        [field: SerializeField] public ModifierSystem.StatModType ModType { get; private set; } = ModifierSystem.StatModType.Flat;
        [field: SerializeField] public int DuplicateSoftCount { get; private set; }
        [field: SerializeField] public float LocalSoftCap { get; private set; }
        [field: SerializeField] public float LocalHardCap { get; private set; }
        [field: SerializeField] public StatForgeSaturationFlags Flags { get; private set; }
        /// <summary>
        /// The Range attribute keeps inspector input within 0–1. The default of 1 leaves it at full
        /// strength.
        /// </summary>
        [field: SerializeField, Range(0f, 1f)] public float DuplicateWeightMultiplier { get; private set; } = 1f;
        /// <summary>
        /// Same 0–1 inspector range and default of 1 as DuplicateWeightMultiplier.
        /// </summary>
        [field: SerializeField, Range(0f, 1f)] public float MinRollScale { get; private set; } = 1f;
    }

    /// <summary>
    /// Adds a Create menu entry under POB/ConfigData so designers can create this asset in the
    /// editor.
    /// </summary>
    [CreateAssetMenu(fileName = "StatForgeConfig", menuName = "POB/ConfigData/StatForgeConfig")]
    public class StatForgeConfig : ConfigInitSingleton<StatForgeConfig>
    {
        /// <summary>候选池：所有可被抽中的属性定义。</summary>
        [field: SerializeField] public List<StatForgeDefinition> Definitions { get; private set; } = new List<StatForgeDefinition>();

        /// <summary>稀有度权重表。</summary>
        [field: SerializeField] public Dictionary<ItemRarity, float> RarityWeight { get; private set; } = new Dictionary<ItemRarity, float>();

        /// <summary>每条属性的饱和策略列表。</summary>
        [field: SerializeField] public List<StatForgeAxisPolicy> AxisPolicies { get; private set; } = new List<StatForgeAxisPolicy>();

        /// <summary>终级属性解锁所需的累计强化次数。</summary>
        [field: SerializeField] public int UltimateUnlockForgeCount { get; private set; } = 8;

        /// <summary>终级属性被抽中的概率（0–1）。</summary>
        [field: SerializeField, Range(0f, 1f)] public float UltimateChance { get; private set; } = 0.1f;

        /// <summary>保底触发的稀有度阈值。</summary>
        [field: SerializeField] public ItemRarity PityThresholdRarity { get; private set; } = ItemRarity.III;

        /// <summary>强制保底间隔次数。</summary>
        [field: SerializeField] public int PityCount { get; private set; } = 5;
    }
}
