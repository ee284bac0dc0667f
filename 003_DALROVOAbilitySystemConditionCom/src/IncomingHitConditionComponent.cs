/*
 * Filters incoming-hit triggers: the source passed to the check must be an IncomingHitContext. Its
 * damage type and hit source are then matched against the configured filters.
 */
using DALROVO;
using DALROVO.AbilitySystem;
using DALROVO.CoreSystem;
using DALROVO.Utilities;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Scripting.APIUpdating;

namespace DALROVO.AbilitySystem.ConditionComponents
{
    public class IncomingHitCondition : ConditionComponent<IncomingHitConditionData>
    {
        public override bool CheckCondition(Core target, object source)
        {
            if (source is not IncomingHitContext hitContext)
            {
                return false;
            }

            // An empty DamageTypes set accepts every damage type.
            if (data.DamageTypes.Count > 0 && !data.DamageTypes.Contains(hitContext.DamageInfo.DamageType))
            {
                return false;
            }

            // Core needs a Core source, so a null source fails. NonCore needs a source that is
            // present and not a Core. Any other kind accepts every source, null included.
            return data.SourceKind switch
            {
                IncomingHitSourceKind.Core => hitContext.Source is Core,
                IncomingHitSourceKind.NonCore => hitContext.Source != null && hitContext.Source is not Core,
                _ => true
            };
        }
    }

    [Serializable]
    [MovedFrom(true, null, "DALROVO.Runtime")]
    [AbilityComponentDoc(
        AbilityComponentDocCategory.Condition,
        "受击条件",
        "仅在指定伤害类型和来源粗分类满足时通过。",
        "IncomingHitCondition 会把 source 视为 IncomingHitContext，再按 DamageType 和来源是否为 Core 做窄范围过滤。适合把受击前触发器限制到特定伤害类型或 Core/非 Core 来源。具体武器、能力、卡牌、投射物数据来源请使用 SourceCondition。")]
    public class IncomingHitConditionData : ConditionComponentData<IncomingHitCondition>
    {
        [field: SerializeField]
        public IncomingHitSourceKind SourceKind { get; private set; }
        /// <summary>
        /// Starts empty, which means no damage-type filter.
        /// </summary>
        [field: SerializeField]
        public HashSet<DamageType> DamageTypes { get; private set; } = new();
    }
}
