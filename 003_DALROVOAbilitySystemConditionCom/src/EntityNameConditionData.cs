/*
 * Holds the whitelist of entity names that EntityNameCondition turns into a lookup set on its
 * first check; entries with an empty Name are ignored there.
 */
using DALROVO;
using DALROVO.CoreSystem;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.ConditionComponents
{
    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Condition,
        "实体名条件",
        "只允许指定实体名通过，适合精确点名个体。",
        "当你需要只对白名单实体生效，而不是按大类过滤时使用。常见于特定 Boss、召唤物、机关或演出实体的专属联动。")]
    public class EntityNameConditionData : ConditionComponentData<EntityNameCondition>
    {
        [field: SerializeField, Tooltip("运行时更改还不会同步")]
        public List<EntityName> RequiredEntityNames { get; private set; }
    }
}
