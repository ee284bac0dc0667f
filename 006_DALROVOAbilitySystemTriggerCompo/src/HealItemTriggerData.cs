/*
 * Maps a healing item's rarity to how many times HealItemTrigger fires the Ability, with
 * TriggerByRarity deciding whether that mapping is used at all.
 */
using DALROVO.CoreSystem;
using UnityEngine;
using System.Collections.Generic;
using DALROVO.Utilities.Notifiers;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.TriggerComponents
{
    [AbilityComponentDoc(AbilityComponentDocCategory.Trigger, "治疗道具使用", "使用治疗道具时触发，可按稀有度区分。",
        "适合做吃药返利、额外回复、触发特殊演出或稀有治疗物的被动奖励。若启用稀有度过滤，可把不同品质的回复道具分开处理。")]
    [MovedFrom(true, null, "DALROVO.Runtime", null)]
    [System.Serializable]
    public class HealItemTriggerData : TriggerComponentData<HealItemTrigger>
    {
        [SerializeField]
        private Dictionary<ItemRarity, int> rarityMap = new Dictionary<ItemRarity, int>()
        {
            { ItemRarity.I, 1},
            { ItemRarity.II, 2 },
            { ItemRarity.III, 3 },
            { ItemRarity.IV, 4 },
            { ItemRarity.V, 5 },
        };

        [field: SerializeField]public bool TriggerByRarity { get; private set; }

        /// <summary>
        /// GetTimes never returns less than 1, so any item use triggers at least once. A rarity
        /// missing from the map gives 1, and a mapped value of 0 or a negative number is raised to
        /// 1 by Mathf.Max.
        /// </summary>
        public int GetTimes(ItemRarity rarity)
        {
            if (rarityMap.TryGetValue(rarity, out int time))
            {
                return Mathf.Max(1, time);
            }
            return 1;
        }
    }
}
