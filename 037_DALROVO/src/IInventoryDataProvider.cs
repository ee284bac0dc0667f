/*
 * Defines the value structs that carry weapon, card, relic, buff and keepsake rows to an inventory
 * panel, and the interface through which a data source supplies them. An implementation builds
 * these structs from its own source, and the panel reads them through the getters. It also reads
 * IsReadOnly to decide whether it may change runtime state. Keepsakes also have a snapshot getter
 * and a change event, so a panel can redraw when that data changes.
 */
using System;
using System.Collections.Generic;
using DALROVO;
using DALROVO.BuffSystem;
using DALROVO.CoreSystem;
using DALROVO.ItemData;
using DALROVO.Weapons;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO
{
    /// <summary>
    /// One weapon row. Because this is a struct holding List references, copying it copies only the
    /// references, so a list edited through one copy shows through every other copy.
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime")] public struct WeaponDisplayData
    {
        public WeaponDataSO Data;
        public WeaponType Type;
        /// <summary>
        /// Enhancement level of the weapon, shown next to the modifiers listed in EnhanceMods.
        /// </summary>
        public int EnhancementLevel;
        public List<AffixesDataSO> Affixes;
        public List<WeaponForgeDataSO> Forges;
        public List<SerializableStatModifier> EnhanceMods;
        public List<POBItemDataSO> ExtraAbilities;
    }

    /// <summary>
    /// One card entry inside a series, with how many are held and whether its ability is blocked.
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime")] public struct CardDisplayItem
    {
        public CardDataSO Data;
        public int Count;
        public bool AbilityBlocked;
        public string AbilityBlockSourceText;
        /// <summary>
        /// A delegate that yields the block-source text only when it is called, next to the fixed
        /// AbilityBlockSourceText string.
        /// </summary>
        public Func<string> AbilityBlockSourceTextResolver;
    }

    /// <summary>
    /// Groups the card entries of one series together with the synergy value for that series.
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime")] public struct CardSeriesDisplayData
    {
        public ItemSeries Series;
        public List<CardDisplayItem> Cards;
        public float CurrentSynergy;
    }

    [MovedFrom(true, null, "DALROVO.Runtime")] public struct InventoryRelicSnapshot
    {
        /// <summary>
        /// 遗物的数据定义
        /// </summary>
        public RelicDataSO Data;

        /// <summary>
        /// 遗物数量
        /// </summary>
        public int Count;
    }

    /// <summary>
    /// One active buff, with its type, data and current stack count.
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime")] public struct BuffDisplayData
    {
        public BuffType BuffType;
        public BuffData BuffData;
        public int Stacks;
    }

    /// <summary>
    /// One keepsake row. IsCurrent marks the entry that is the current keepsake.
    /// </summary>
    [MovedFrom(true, null, "DALROVO.Runtime")] public struct InventoryKeepsakeDisplayData
    {
        public KeepsakeDataSO Data;
        public string Id;
        public string Actor;
        public string GroupKey;
        public bool IsCurrent;
    }

    /// <summary>
    /// 背包面板的数据提供者接口
    /// 定义了背包面板所需的所有数据
    /// </summary>
    public interface IInventoryDataProvider
    {
        /// <summary>
        /// 数据提供者是否为只读模式
        /// true 时背包面板不修改运行时状态（用于历史记录等场景）
        /// </summary>
        bool IsReadOnly { get; }

        /// <summary>
        /// 获取武器列表
        /// </summary>
        IReadOnlyList<WeaponDisplayData> GetWeapons();

        /// <summary>
        /// 获取卡牌列表
        /// </summary>
        IReadOnlyList<CardSeriesDisplayData> GetCardsBySeries();

        /// <summary>
        /// 获取当前遗物列表
        /// </summary>
        IReadOnlyList<InventoryRelicSnapshot> GetRelics();

        /// <summary>
        /// 获取当前激活的 Buff 列表
        /// </summary>
        IReadOnlyList<BuffDisplayData> GetActiveBuffs();

        /// <summary>
        /// 获取当前职业类型
        /// </summary>
        string GetClassType();

        /// <summary>
        /// 获取当前职业阶段
        /// </summary>
        int GetClassTier();

        /// <summary>
        /// 获取已装备挂件列表
        /// </summary>
        IReadOnlyList<InventoryKeepsakeDisplayData> GetKeepsakes();

        /// <summary>
        /// 挂件快照变化通知
        /// </summary>
        event Action KeepsakeSnapshotChanged;

        /// <summary>
        /// 获取挂件展示快照
        /// </summary>
        KeepsakeInventory.EquippedKeepsakeDisplaySnapshot GetKeepsakeSnapshot();

        /// <summary>
        /// 获取当前挂件 ID
        /// </summary>
        string GetKeepsakeId();

        /// <summary>
        /// 获取当前挂件图标
        /// </summary>
        Sprite GetKeepsakeIcon();

        /// <summary>
        /// 获取盒子右侧统计文案。
        /// </summary>
        /// <returns>统计文本。</returns>
        string GetStatsText();

        /// <summary>
        /// 获取盒子底部背包文案。
        /// </summary>
        /// <returns>背包文本。</returns>
        string GetMatchInfoText();
    }
}
