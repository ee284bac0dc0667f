/*
 * Raises the shared capacity of the listed summon groups for the effect's own core while the
 * effect is applied. ExecuteEffect registers AdditionalCapacity for each key with
 * SummonGroupCapacityModifierManager, using the ability asset as the source. OnRemove withdraws it
 * with the same core, key and source. The two passes must therefore see the same GroupKeys list to
 * stay balanced.
 */
using System.Collections.Generic;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using UnityEngine;

namespace DALROVO.Summon
{
    [System.Serializable]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Summon,
        "修改召唤分组上限",
        "按 owner 与 group key 修改 GroupTotal 召唤容量。",
        "用于职业成长等共享组扩容；只影响之后的容量判定，不改变已在场实例，也不会按 EntityName 分摊或放大。Ability 卸载和 owner 失活时自动清理。"
    )]
    public sealed class SummonGroupCapacityModifierEffectData :
        EffectComponentData<SummonGroupCapacityModifierEffect>
    {
        [field: SerializeField]
        public List<string> GroupKeys { get; private set; } = new();

        [field: SerializeField]
        public int AdditionalCapacity { get; private set; } = 1;
    }

    public sealed class SummonGroupCapacityModifierEffect :
        EffectComponent<SummonGroupCapacityModifierEffectData>
    {
        /// <summary>
        /// Uses the component's own core, not the target argument. A null core or a null key list
        /// means no modifier is set, and OnRemove applies the same guard.
        /// </summary>
        public override void ExecuteEffect(Core target)
        {
            if (core == null || data.GroupKeys == null)
            {
                return;
            }

            for (int index = 0; index < data.GroupKeys.Count; index++)
            {
                // abilityDataSo identifies this contribution, so RemoveModifier can find it again
                // with the same core and key.
                SummonGroupCapacityModifierManager.SetModifier(
                    core,
                    data.GroupKeys[index],
                    abilityDataSo,
                    data.AdditionalCapacity
                );
            }
        }

        public override void OnRemove()
        {
            if (core == null || data.GroupKeys == null)
            {
                return;
            }

            for (int index = 0; index < data.GroupKeys.Count; index++)
            {
                SummonGroupCapacityModifierManager.RemoveModifier(
                    core,
                    data.GroupKeys[index],
                    abilityDataSo
                );
            }
        }
    }
}
