/*
 * Applies consumable use effects, and heal-small is the only one recognised. CanApply checks both
 * the action id and that health exists. TryApply heals, then returns a rollback that restores the
 * earlier current health.
 */
using System;
using UnityEngine;

namespace DALROVO.Extraction
{
/// <summary>撤离货仓物品的原子使用效果注册表。</summary>
/// <remarks>
/// 只实现当前消耗品所需的治疗效果；未知效果 fail closed，绝不退回到战斗波次药水或旧 Inventory 路径。
/// 应用前会原子检查玩家生命值可写状态，避免扣除凭证后因效果未能应用导致物品丢失。
/// </remarks>
public static class ExtractionItemUseEffectRegistry
{
    public const string HealSmallActionId = "pob.consume.heal-small";

    public static bool CanApply(string useActionId, DALROVO.Player player)
        => player?.Stats?.Health != null && useActionId == HealSmallActionId;

    public static bool TryApply(string useActionId, string receiptId, DALROVO.Player player)
        => TryApply(useActionId, receiptId, player, out _);

    public static bool TryApply(
        string useActionId,
        string receiptId,
        DALROVO.Player player,
        out Action rollback)
    {
        rollback = null;
        // An empty receipt id is rejected before any health changes.
        if (string.IsNullOrEmpty(receiptId) || !CanApply(useActionId, player)) return false;
        var previous = player.Stats.Health.CurrentValue;
        // Heals a quarter of max health, never less than 1. Max 100 gives 25; max 2 gives 1.
        var amount = Mathf.Max(
            1f, player.Stats.Health.MaxValue * 0.25f);
        player.Stats.IncreaseCurrent(global::StatType.Health, amount, false);
        // Rollback sets the stored value back rather than subtracting the heal, so any health
        // change made after the heal is undone too.
        rollback = () =>
        {
            if (player?.Stats?.Health != null) player.Stats.Health.SetCurrent(previous);
        };
        return true;
    }
}
}
