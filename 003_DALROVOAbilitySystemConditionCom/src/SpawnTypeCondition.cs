using System.Collections.Generic;
using DALROVO.FSMSystem;
using DALROVO.CoreSystem;
using UnityEngine;
using APIUpdating = UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.ConditionComponents
{
    /// <summary>
    /// Passes when the target's entity data is a BaseEntityData whose SpawnType is in the
    /// configured list. An empty list never passes, and neither does a target whose EntityData is
    /// some other type.
    /// </summary>
    public class SpawnTypeCondition : ConditionComponent<SpawnTypeConditionData>
    {
        public override bool CheckCondition(Core target, object source)
        {
            if (target.EntityData is BaseEntityData baseEntityData)
            {
                return data.RequiredSpawnTypes.Contains(baseEntityData.SpawnType);
            }
            return false;
        }
    }

    [System.Serializable]
    [APIUpdating.MovedFrom(true, null, "DALROVO.Runtime")]
    [AbilityComponentDoc(AbilityComponentDocCategory.Condition, "生成类型条件", "按出生类型过滤实体，例如普通敌、精英、Boss。", "适合让某些能力只在精英/Boss 或某类刷怪来源上生效。通常和实体启用、房间流程、出生联动一起使用。")]
    public class SpawnTypeConditionData : ConditionComponentData<SpawnTypeCondition>
    {
        /// <summary>
        /// Unlike the sets in the other conditions, an empty list here rejects everything.
        /// </summary>
        [field: SerializeField] public List<EntitySpawnType> RequiredSpawnTypes { get; private set; } = new();
    }
}
