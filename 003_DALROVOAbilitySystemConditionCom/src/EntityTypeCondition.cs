/*
 * Passes only targets whose entity type appears in RequiredEntityTypes.
 */
using DALROVO;
using DALROVO.CoreSystem;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.ConditionComponents
{
    public class EntityTypeCondition : ConditionComponent<EntityTypeConditionData>
    {
        public override bool CheckCondition(Core target, object source)
        {
            // Unlike the buff and weapon conditions, an empty list lets no target pass, since
            // Contains finds nothing.
            return data.RequiredEntityTypes.Contains(target.EntityType);
        }
    }

    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Condition,
        "实体类型条件",
        "按实体类型过滤目标，例如玩家、敌人、召唤物。",
        "这是最常见的对象分类过滤条件之一。适合只打敌人、不影响友军，或让某些效果仅对召唤物/陷阱等特殊实体生效。")]
    public class EntityTypeConditionData : ConditionComponentData<EntityTypeCondition>
    {
        /// <summary>
        /// Defaults to an empty list, which blocks every target until types are added.
        /// </summary>
        [field: SerializeField]
        public List<EntityType> RequiredEntityTypes { get; private set; } = new();
    }
}
