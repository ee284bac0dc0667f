/*
 * Defines the option sets for inventory conditions: which kind of held item to inspect, whether to
 * test specific items or a count, and how specific items must match.
 */
using DALROVO.CoreSystem;

namespace DALROVO.AbilitySystem.ConditionComponents
{
    /// <summary>
    /// 判断当前持有物是否满足指定条件
    /// </summary>
    public enum InventoryConditionItemKind
    {
        Weapon,
        Card,
        Relic,
        Keepsake,
        Affix,
        Talent
    }

    /// <summary>
    /// 条件判断方式
    /// </summary>
    public enum InventoryConditionMode
    {
        Specific,   // 检查是否拥有特定的物品
        Count       // 检查拥有数量是否满足特定值
    }

    /// <summary>
    /// 若这里为特定物品，可选择满足特定物品数量
    /// </summary>
    public enum InventorySpecificMatchMode
    {
        Any,
        All,
        None
    }
}
