/*
 * Forge option assets. ForgeStatRange pairs a stat type with a min/max value range and a modifier
 * type. StatForgeDefinition carries an id, rarity, icon, ultimate and unique flags, a minimum
 * forge count, localisation keys and a list of these ranges. All values are edited in the
 * inspector and exposed read-only.
 */
using System;
using System.Collections.Generic;
using Sirenix.OdinInspector;
using UnityEngine;

namespace DALROVO
{
    /// <summary>
    /// 强化属性范围条目：一个 stat 类型及其随机数值范围。
    /// </summary>
    [Serializable]
    public class ForgeStatRange
    {
        public StatType StatType;
        /// <summary>
        /// Bounds from which a value for this stat is drawn.
        /// </summary>
        public MinMaxFloat Range;
        /// <summary>
        /// Defaults to Flat when not set in the inspector.
        /// </summary>
        public ModifierSystem.StatModType ModType = ModifierSystem.StatModType.Flat;
    }

    /// <summary>
    /// Adds a Create menu entry under POB/ItemData for new definition assets.
    /// </summary>
    [CreateAssetMenu(fileName = "StatForgeDefinition", menuName = "POB/ItemData/StatForgeDefinition")]
    public class StatForgeDefinition : SerializedScriptableObject
    {
        /// <summary>唯一 SO 资源标识。</summary>
        [field: SerializeField] public string Id { get; private set; } = "StatForge_New";

        /// <summary>稀有度。</summary>
        [field: SerializeField] public ItemRarity Rarity { get; private set; }

        /// <summary>图标精灵。</summary>
        [field: SerializeField] public Sprite Icon { get; private set; }

        /// <summary>是否为终级属性。</summary>
        [field: SerializeField] public bool IsUltimate { get; private set; }

        /// <summary>是否唯一。</summary>
        [field: SerializeField] public bool IsUnique { get; private set; }

        /// <summary>解锁所需的最少强化次数。</summary>
        [field: SerializeField] public int MinForgeCount { get; private set; }

        /// <summary>显示名称 I18N 键。</summary>
        [field: SerializeField] public string DisplayKey { get; private set; }

        /// <summary>描述 I18N 键。</summary>
        [field: SerializeField] public string DescriptionKey { get; private set; }

        /// <summary>属性条目列表。</summary>
        [field: SerializeField] public List<ForgeStatRange> Stats { get; private set; } = new List<ForgeStatRange>();
    }
}
