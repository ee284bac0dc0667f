/*
 * Config singleton for weapon economy and progression: catalogs of weapons, affixes and forge
 * options, prices and refunds by rarity, enhancement rules and caps, and forge counts. Catalog
 * entries keep IDs and references. Full WeaponDataSO objects enter only through the register and
 * unregister pair, which fills a private dictionary exposed as AllWeaponData. Affix caps combine
 * SelectorConfig's rarity range with enhancement level. Forge caps add enhancement level, rarity
 * bonus and extra capacity. The Final price methods hand the base price tables to
 * Core.CalculatePrice and return its result.
 */
using System.Linq;
using System.Collections.Generic;
using DALROVO.CoreSystem;
using DALROVO.ItemData;
using DALROVO.Weapons;
using UnityEngine;

namespace DALROVO
{
[CreateAssetMenu(fileName = "WeaponConfig", menuName = "POB/ConfigData/WeaponConfig")]
public class WeaponConfig: ConfigInitSingleton<WeaponConfig>
{
    [field: SerializeField] 
    public WeaponPickup EjectWeapon { get; private set; }
    
    // the other weapons not in WeaponsLootTable
    public readonly HashSet<string> PickupWeaponDataID = new(); 
    
    /// <summary>
    /// 由编辑器加载菜单生成。只保存武器 ID、选择元数据和 Addressables 引用；运行时按需加载 WeaponData。
    /// </summary>
    [field: SerializeField, Tooltip("由编辑器加载菜单生成。只保存武器 ID、选择元数据和 Addressables 引用；运行时按需加载 WeaponData。")]
    public Dictionary<string, WeaponCatalogEntry> WeaponCatalog { get; private set; } = new();

    /// <summary>
    /// Compatibility mirror for test and Editor code paths that still assign WeaponData directly.
    /// Runtime gameplay selection uses WeaponCatalog.
    /// </summary>
    private readonly Dictionary<string, WeaponDataSO> loadedWeaponData = new();

    /// <summary>
    /// Returns the live dictionary, not a copy, so later register or unregister calls are visible
    /// to anyone holding it.
    /// </summary>
    public Dictionary<string, WeaponDataSO> AllWeaponData => loadedWeaponData;

    public void RegisterLoadedWeaponDataForCompatibility(WeaponDataSO weaponData)
    {
        // An object that converts to false, or one with a blank ID, is ignored; registering the
        // same ID again replaces the earlier object.
        if (!weaponData || string.IsNullOrWhiteSpace(weaponData.ID))
        {
            return;
        }

        loadedWeaponData[weaponData.ID] = weaponData;
    }

    public void UnregisterLoadedWeaponDataForCompatibility(string weaponId)
    {
        if (string.IsNullOrWhiteSpace(weaponId))
        {
            return;
        }

        // Remove does nothing for an unknown ID, so a second unregister of the same ID has no
        // effect.
        loadedWeaponData.Remove(weaponId);
    }

    public bool TryGetCatalogEntry(string weaponId, out WeaponCatalogEntry entry)
    {
        entry = null;
        // Gives false when the id is blank, the catalog is null, the key is missing or the stored
        // value is null; entry is null in each of those cases.
        return !string.IsNullOrWhiteSpace(weaponId)
            && WeaponCatalog != null
            && WeaponCatalog.TryGetValue(weaponId, out entry)
            && entry != null;
    }
    
    /// <summary>
    /// index: rarity
    /// </summary>
    [field: SerializeField]
    public Dictionary<ItemRarity, Dictionary<ResourceType, int>> WeaponPrice { get; private set; } = new();
    /// <summary>
    /// index: rarity
    /// </summary>
    [field: SerializeField]
    public Dictionary<ItemRarity, Dictionary<ResourceType, int>> WeaponRefundPrice { get; private set; } = new();
    /// <summary>
    /// index: rarity
    /// </summary>
    [field: SerializeField]
    public Dictionary<ItemRarity, float> RarityFactor { get; private set; } = new();

    public float GetRarityFactor(ItemRarity rarity)
    {
        // A rarity with no factor logs a warning and yields 0 instead of throwing.
        if (RarityFactor.TryGetValue(rarity, out var factor))
        {
            return factor;
        }

        Debug.LogWarning($"Rarity factor {rarity} is not defined");
        return 0f;
    }

    /// <summary>
    /// 由编辑器加载菜单生成。只保存词条 ID、适用武器/系列和 Addressables 引用；运行时按需加载 AffixesData。
    /// </summary>
    [field: SerializeField, Tooltip("由编辑器加载菜单生成。只保存词条 ID、适用武器/系列和 Addressables 引用；运行时按需加载 AffixesData。")]
    public Dictionary<string, AffixCatalogEntry> AffixCatalog { get; private set; } = new();
    
    [field: SerializeField] public Dictionary<ItemRarity, Dictionary<ResourceType, int>> AffixesRefundPrice { get; private set; } = new();

    [field: SerializeField] public Dictionary<ResourceType, int> ReAffixesPrice { get; private set; } = new();

    /// <summary>
    /// 于 EnhancementDialog 随机挑选的白名单；按 ModType 分组，
    /// 该池子含概率属性（OnCast.*.Chance）× 值属性（Damage.Base / Card.Value.*）的笛卡尔积
    /// </summary>
    [field: SerializeField] public List<EnhanceStatRule> EnhanceStatRules { get; private set; } = new();

    /// <summary>
    /// 配置后该系列只会出白名单中的属性；未配置的系列出全部属性
    /// </summary>
    [Tooltip("配置后该系列只会出白名单中的属性；未配置的系列出全部属性")]
    [field: SerializeField] public Dictionary<WeaponSeries, List<StatType>> SeriesEnhanceFilter { get; private set; } = new();

    [field: SerializeField] public Dictionary<ResourceType, int> EnhancementPrice { get; private set; } = new()
    {
        { ResourceType.Coin, 100 },
    };

    [field: SerializeField] public Dictionary<ResourceType, int> EnhancementRefundPrice { get; private set; } = new()
    {
        { ResourceType.Coin, 50 },
    };

    // enchantingLevelLimit per rarity: Rarity I-V 20 / 40 / 60 / 80 / 100
    [Tooltip("各稀有度的强化等级上限；缺失的 rarity 视作 0（UI 将禁用强化按钮）")]
    [field: SerializeField]
    public Dictionary<ItemRarity, int> MaxEnhancementLevelByRarity { get; private set; } = new()
    {
        { ItemRarity.I, 20 },
        { ItemRarity.II, 40 },
        { ItemRarity.III, 60 },
        { ItemRarity.IV, 80 },
        { ItemRarity.V, 100 },
    };

    public int GetMaxEnhancementLevel(ItemRarity rarity)
    {
        // A null table or a missing rarity gives 0, and a negative configured value is clamped to
        // 0; with the defaults, rarity III gives 60.
        if (MaxEnhancementLevelByRarity != null && MaxEnhancementLevelByRarity.TryGetValue(rarity, out var max))
        {
            return Mathf.Max(0, max);
        }
        return 0;
    }

    // 每 N 点强化等级 +1 词条上限
    [field: SerializeField]
    public int AddExtraAffixPerEnhanceLevel { get; private set; } = 5;

    /// <summary>
    /// 词条上限：稀有度词条范围的最大值 + 强化等级贡献
    /// </summary>
    public int GetMaxAffixCount(ItemRarity rarity, int enhancementLevel)
    {
        // The rarity's affix range comes from the SelectorConfig singleton; a missing config,
        // range table or rarity gives 0 whatever the enhancement level.
        var selectorConfig = ConfigInitSingleton<SelectorConfig>.Current;
        if (selectorConfig == null
            || selectorConfig.AffixesRange == null
            || !selectorConfig.AffixesRange.TryGetValue(rarity, out MinMaxInt range))
        {
            return 0;
        }

        int byRarity = Mathf.Max(0, range.Max);
        // Integer division adds one slot per full AddExtraAffixPerEnhanceLevel levels: with the
        // default 5 and a range max of 3, level 12 gives 3 + 12/5 = 3 + 2 = 5. A step of 0 or
        // less, or a level of 0 or below, adds nothing.
        int byEnhance = AddExtraAffixPerEnhanceLevel > 0 && enhancementLevel > 0
            ? Mathf.Max(0, enhancementLevel) / AddExtraAffixPerEnhanceLevel
            : 0;

        return byRarity + byEnhance;
    }

    // 随机强化初始化时使用每个稀有度独立的等级区间；缺失时回退为 0 级。
    [field: SerializeField]
    public Dictionary<ItemRarity, MinMaxInt> RandomEnhancementLevel { get; private set; } = new();

    // 锻造系统
    [Tooltip("由编辑器加载菜单生成。只保存锻造 ID、适用武器/系列和 Addressables 引用；运行时按需加载 WeaponForgeData。")]
    [field: SerializeField]
    public Dictionary<string, ForgeCatalogEntry> ForgeCatalog { get; private set; } = new();

    [field: SerializeField]
    public Dictionary<ResourceType, int> ForgePrice { get; private set; } = new()
    {
        { ResourceType.ForgeToken, 1 },
    };

    /// <summary>
    /// 每次锻造弹窗随机抽取的候选数量
    /// </summary>
    [field: SerializeField]
    public int ForgeChoiceCount { get; private set; } = 2;

    /// <summary>
    /// 关闭弹窗后返还的免费重抽次数（相同角色/系列前提下重新抽取）
    /// </summary>
    [field: SerializeField]
    public int ForgeReRollCount { get; private set; } = 1;

    /// <summary>
    /// 重抽消耗；空字典或价格仅为 ForgeToken，均允许免费或继续消耗锻造次数重抽
    /// </summary>
    [field: SerializeField]
    public Dictionary<ResourceType, int> ForgeReRollResource { get; private set; } = new();

    [Tooltip("各稀有度额外提供的锻造次数")]
    [field: SerializeField]
    public Dictionary<ItemRarity, int> RarityForgeBonus { get; private set; } = new()
    {
        { ItemRarity.I, 0 },
        { ItemRarity.II, 0 },
        { ItemRarity.III, 1 },
        { ItemRarity.IV, 2 },
        { ItemRarity.V, 3 },
    };

    [Tooltip("每 N 级强化解锁 1 次锻造 (0 表示不由强化贡献)")]
    [field: SerializeField]
    public int EnhanceLevelPerForge { get; private set; } = 10;

    /// <summary>
    /// 为调用方计费快照复制后的完整强化价格。
    /// </summary>
    public Dictionary<ResourceType, int> FinalEnhancePrice(Core core)
    {
        // Passes false as CalculatePrice's second argument, while FinalReAffixesPrice leaves it
        // out and gets that parameter's default.
        return core.CalculatePrice(EnhancementPrice, false);
    }

    /// <summary>
    /// 为调用方计费快照复制后的完整重铸价格。
    /// </summary>
    public Dictionary<ResourceType, int> FinalReAffixesPrice(Core core)
    {
        return core.CalculatePrice(ReAffixesPrice);
    }

    /// <summary>
    /// 为调用方计费快照复制后的完整锻造价格（含发财符折扣与国王之证加价）
    /// </summary>
    public Dictionary<ResourceType, int> FinalForgePrice(Core core)
    {
        // Uses the same false argument as FinalEnhancePrice.
        return core.CalculatePrice(ForgePrice, false);
    }

    /// <summary>
    /// 计算当前总锻造次数：基础次数 + 强化等级贡献 + 稀有度贡献 + 临时增益
    /// </summary>
    public int GetMaxForgeCount(int enhancementLevel, ItemRarity rarity, int extraCapacity = 0)
    {
        // One forge per full EnhanceLevelPerForge levels: with the default 10, level 25 gives 2. A
        // step of 0 or less disables this part, and negative levels count as 0.
        int byEnhance = EnhanceLevelPerForge > 0 ? Mathf.Max(0, enhancementLevel) / EnhanceLevelPerForge : 0;

        // A null table or a missing rarity contributes 0. With the defaults, rarity IV adds 2, so
        // level 25 at rarity IV with no extra capacity gives 2 + 2 + 0 = 4.
        if (RarityForgeBonus == null || !RarityForgeBonus.TryGetValue(rarity, out int byRarity))
        {
            byRarity = 0;
        }

        // Negative extraCapacity is clamped to 0, so it can only raise the count.
        return byEnhance + byRarity + Mathf.Max(0, extraCapacity);
    }
}
}
