/*
 * Config singleton for relics: the unlock requirement, the per-run relic cap, upgrade prices and
 * the relic asset table keyed by ID. Both the cap and the price fall back when configuration is
 * missing or invalid. MaxRelicCount uses 4 for any stored value below 1. GetUpgradePrice tries the
 * per-rarity table, then the flat UpgradePrice, then an empty dictionary. Prices come back as new
 * dictionaries, so callers can change them without altering the asset's tables.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DALROVO
{
    [CreateAssetMenu(fileName = "RelicConfig", menuName = "POB/ConfigData/RelicConfig")]
public class RelicConfig: ConfigInitSingleton<RelicConfig>
{
    public const int DefaultMaxRelicCount = 4;

    /// <summary>
    /// 留空表示遗物系统默认开放；填写 QuestId 后，需要该任务达到 TheEnd 后才开放随机遗物。
    /// </summary>
    [field: SerializeField, Tooltip("留空表示遗物系统默认开放；填写 QuestId 后，需要该任务达到 TheEnd 后才开放随机遗物。")]
    public RelicUnlockRequirement SystemUnlockRequirement { get; private set; }

    /// <summary>
    /// 已解锁遗物系统后最多同时持有的遗物数量。
    /// </summary>
    public int MaxRelicCount => maxRelicCount >= 1 ? maxRelicCount : DefaultMaxRelicCount;

    /// <summary>
    /// 按当前品质返回当前升级应扣除的资源；小于 1 级时按 Lv.1 -> Lv.2 的价格处理。
    /// </summary>
    public Dictionary<ResourceType, int> GetUpgradePrice(ItemRarity rarity)
    {
        // A rarity whose value is null is treated like a missing rarity; for example, a null entry
        // for ItemRarity.III falls through to UpgradePrice, which is 100 Coin by default, instead
        // of returning null.
        if (UpgradePriceByRarity != null
            && UpgradePriceByRarity.TryGetValue(rarity, out Dictionary<ResourceType, int> rarityPrice)
            && rarityPrice != null)
        {
            // This copies the rarity's table, so the caller may add or subtract entries without
            // changing the configured price.
            return new Dictionary<ResourceType, int>(rarityPrice);
        }

        if (UpgradePrice == null)
        {
            return new Dictionary<ResourceType, int>();
        }

        return new Dictionary<ResourceType, int>(UpgradePrice);
    }

    /// <summary>
    /// 单局可获得的遗物数量上限；旧配置值为空或小于 1 时使用默认值 4。
    /// </summary>
    [SerializeField, Tooltip("单局可获得的遗物数量上限；旧配置值为空或小于 1 时使用默认值 4。")]
    private int maxRelicCount = DefaultMaxRelicCount;

    /// <summary>
    /// 按品质价格缺失时的兼容回退；空字典表示免费。
    /// </summary>
    [field: SerializeField, Tooltip("按品质价格缺失时的兼容回退；空字典表示免费。")]
    public Dictionary<ResourceType, int> UpgradePrice { get; private set; } = new()
    {
        { ResourceType.Coin, 100 }
    };

    /// <summary>
    /// 按当前遗物品质配置升级一次消耗的基础资源；缺失品质会回退到旧配置。
    /// </summary>
    [field: SerializeField, Tooltip("按当前遗物品质配置升级一次消耗的基础资源；缺失品质会回退到旧配置。")]
    public Dictionary<ItemRarity, Dictionary<ResourceType, int>> UpgradePriceByRarity { get; private set; } = new()
    {
        { ItemRarity.I, new Dictionary<ResourceType, int>() { { ResourceType.Coin, 100 } } },
        { ItemRarity.II, new Dictionary<ResourceType, int>() { { ResourceType.Coin, 200 } } },
        { ItemRarity.III, new Dictionary<ResourceType, int>() { { ResourceType.Coin, 400 } } },
        { ItemRarity.IV, new Dictionary<ResourceType, int>() { { ResourceType.Coin, 800 } } },
        { ItemRarity.V, new Dictionary<ResourceType, int>() { { ResourceType.Coin, 1600 } } }
    };

    /// <summary>
    /// LoadAllData 自动刷新；运行时随机池只从这里读取。
    /// </summary>
    [field: SerializeField, Tooltip("LoadAllData 自动刷新；运行时随机池只从这里读取。")]
    public Dictionary<string, RelicDataSO> RelicData { get; private set; } = new();

    /// <summary>
    /// 按 ItemID 查询编辑器加载表中的遗物 ScriptableObject。
    /// </summary>
    public bool TryGetRelic(string id, out RelicDataSO relic)
    {
        relic = null;
        // Checks run in order: an empty id, a null table, a missing key, then a stored null. relic
        // is null whenever false is returned. A whitespace-only id is not rejected here and is
        // still looked up.
        return !string.IsNullOrEmpty(id)
            && RelicData != null
            && RelicData.TryGetValue(id, out relic)
            && relic != null;
    }
}
}
