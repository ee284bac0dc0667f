/*
 * Records which weapons, cards and relics the player holds at one moment, read from the
 * PlayerInventory core component. The constructor is private, so the static Capture is the only
 * way to create an instance. Capture returns null when no core or inventory is available.
 */
using System.Collections.Generic;
using System.Linq;
using DALROVO.CoreSystem;

namespace DALROVO
{
    /// <summary>
    /// 训练模式的快照数据（不单独挂组件）
    /// </summary>
    public sealed class TrainingContext
    {
        public Dictionary<WeaponType, WeaponStatus> OriginalWeapons { get; }
        public List<CardDataSO> OriginalCards { get; }
        public List<RelicDataSO> OriginalRelics { get; }

        TrainingContext(
            Dictionary<WeaponType, WeaponStatus> weapons,
            List<CardDataSO> cards,
            List<RelicDataSO> relics)
        {
            OriginalWeapons = weapons;
            OriginalCards = cards;
            OriginalRelics = relics;
        }

        public static TrainingContext Capture(CoreSystem.Core core)
        {
            // Uses the core's implicit bool conversion rather than a plain null comparison.
            if (!core) return null;

            var inv = core.GetCoreComponent<PlayerInventory>();
            if (inv == null) return null;

            
            // Skips entries whose status is null or whose WeaponData is unset. It stores Clone()
            // results rather than the live status objects.
            var weapons = inv.WeaponInventory.CurrentStatus
                .Where(kvp => kvp.Value != null && kvp.Value.WeaponData)
                .ToDictionary(kvp => kvp.Key, kvp => kvp.Value.Clone());

            // Flattens every card group into one list, so group boundaries are lost and duplicate
            // cards stay.
            var cards = inv.CardInventory.CardStatus.Values
                .SelectMany(status => status.CardsData)
                .Where(card=> card!=null)
                .ToList();

            // A new list, but it holds the same relic references as the inventory.
            var relics = inv.RelicInventory.Relics
                .Where(relic=> relic!=null)
                .ToList();
            
            return new TrainingContext(weapons, cards, relics);
        }

        
    }
}
