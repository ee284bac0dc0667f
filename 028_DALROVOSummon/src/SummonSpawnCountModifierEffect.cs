/*
 * Adds extra summons to each SingleSpawn of the listed groups for the effect's own core while the
 * effect is applied. ExecuteEffect sets AdditionalCount per group key in
 * SummonSpawnCountModifierManager with the ability asset as the source. OnRemove removes that
 * entry using the same core, key and source.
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
        "修改召唤生成数量",
        "按 owner 与 group key 增加 SingleSpawn 一次生成数量。",
        "用于双生等职业成长；新增实例仍逐个通过统一容量、落点与替换链，不影响 MaintainTargetCount。"
    )]
    public sealed class SummonSpawnCountModifierEffectData :
        EffectComponentData<SummonSpawnCountModifierEffect>
    {
        [field: SerializeField]
        public List<string> GroupKeys { get; private set; } = new();

        /// <summary>
        /// Min(0) keeps the inspector value non-negative, so this can only add to the spawn count;
        /// the default adds one.
        /// </summary>
        [field: SerializeField]
        [field: Min(0)]
        public int AdditionalCount { get; private set; } = 1;
    }

    public sealed class SummonSpawnCountModifierEffect :
        EffectComponent<SummonSpawnCountModifierEffectData>
    {
        /// <summary>
        /// Ignores the target argument and uses the component's core. A null core or key list skips
        /// registration, and OnRemove checks the same guard.
        /// </summary>
        public override void ExecuteEffect(Core target)
        {
            if (core == null || data.GroupKeys == null)
            {
                return;
            }

            for (int index = 0; index < data.GroupKeys.Count; index++)
            {
                SummonSpawnCountModifierManager.SetModifier(
                    core,
                    data.GroupKeys[index],
                    abilityDataSo,
                    data.AdditionalCount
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
                SummonSpawnCountModifierManager.RemoveModifier(
                    core,
                    data.GroupKeys[index],
                    abilityDataSo
                );
            }
        }
    }
}
